// Sign-in, sessions, permanent tokens, restrictions, languages and set-up files (Sessions section of data.xml).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;

namespace CcaServer
{
    public partial class Server
    {
        /// <summary>Token elements of Sessions; the index is the TOKDET token type.</summary>
        private static readonly string[] TokenKinds = { "AgentSession", "AuthenticationToken", "ExternalSession" };

        private XElement Sessions => Data.Element("Sessions");

        private long SessionSeconds => (long)Sessions.Attribute("SessionSeconds");

        private XElement Setting(string name, string value) => Sessions.Elements(name).FirstOrDefault(e => V(e, name == "AppFile" ? "Type" : "Id") == value);

        private static string AgentIdOf(XElement token) => V(token, "AgentId") ?? V(token, "UserId");

        /// <summary>The token's element while it is neither expired nor logged out (removed).</summary>
        private XElement ValidToken(string token, params string[] kinds) => Sessions.Elements().FirstOrDefault(s => (kinds.Length == 0 ? TokenKinds : kinds).Contains(s.Name.LocalName)
            && V(s, "Token") == token && (DateTime)s.Element("ExpiresAt") > DateTime.UtcNow);

        public XElement SessionAgent(string token) => ValidToken(token) is XElement s ? FindObject("Agent", AgentIdOf(s)) : null;

        public SupervisorRestriction RestrictionOf(string token) =>
            RestrictionXml(V(SessionAgent(token), "RestrictionId")) is XElement r ? new SupervisorRestriction(Encoding.UTF8.GetBytes(r.ToString())) : null;

        /// <summary>Whether the token's restriction views the object; null without one.</summary>
        private bool? Views(string token, CcaObjectType type, string id) => RestrictionOf(token)?.IsAllow(SupervisorRestriction.Option.View, type, long.Parse(id));

        /// <summary>The SupervisorRestriction of a Restriction object, a Default of Type="*" written out for every type.</summary>
        private XElement RestrictionXml(string id)
        {
            XElement x = FindObject("Restriction", id)?.Element("SupervisorRestriction");
            if (x == null)
                return null;
            x = new XElement(x);
            foreach (XElement d in x.Elements("Default").Where(d => V(d, "Type") == "*").ToList())
                d.ReplaceWith(Enum.GetNames(typeof(CcaObjectType)).Select(t => new XElement(d.Name, d.Attributes().Where(a => a.Name != "Type"), new XAttribute("Type", t))));
            return x;
        }

        private bool MayHandle(XElement agent, string tokenAgentId, string option) => tokenAgentId == V(agent, "Id") || Allowed(agent, option);

        private string NewSession(string agentId, string moduleId, bool keepAlive, double seconds)
        {
            string token = Guid.NewGuid().ToString("N");
            Sessions.Add(new XElement("AgentSession", new XElement("Token", token), new XElement("AgentId", agentId),
                new XElement("ModuleId", moduleId), new XElement("ExpiresAt", DateTime.UtcNow.AddSeconds(seconds)), new XElement("KeepAlive", keepAlive)));
            return token;
        }

        private Answer SignIn(XElement agent, string password, string module, double seconds)
        {
            XElement m = FindObject("Module", module, "Name") ?? FindObject("Module", module);
            if (agent == null)
                return NotFound;
            if (V(agent, "Password") != password)
                return Fail(ResultCode.WebServiceAccessDenied);
            if (m == null)
                return Fail(ResultCode.InvalidParameter);
            return Ok(NewSession(V(agent, "Id"), V(m, "Id"), true, seconds), ((long)seconds).ToString(), V(agent, "Id"));
        }

        private XElement PermanentToken(string token) => Sessions.Elements("AuthenticationToken").FirstOrDefault(e => V(e, "Token") == token);

        private void RegisterSessions()
        {
            foreach (string name in new[] { "SRVLOG", "AGTLOG" })
                Handle(name, r =>
                {
                    Answer a = SignIn(FindObject("Agent", r.Arg(0)), r.Arg(1), r.Arg(2), name == "SRVLOG" ? 3e9 : SessionSeconds);
                    return a.Code != 0 ? a : name == "SRVLOG" ? Ok(a.Fields[1], V(Sessions, "ServiceId")) : Ok(a.Fields[1]);
                });
            Handle("USRLOG", r => SignIn(FindObject("Agent", r.Arg(0), "UserName"), r.Arg(1), r.Arg(2), SessionSeconds));
            HandleAgent("SESNEW", (r, a) =>
            {
                XElement t = ValidToken(r.Arg(0));
                return Ok(NewSession(AgentIdOf(t), V(t, "ModuleId"), r.Arg(1) == "1", SessionSeconds), SessionSeconds.ToString(), AgentIdOf(t));
            });
            HandleAgent("SESREM", (r, a) => Ok(((long)((DateTime)ValidToken(r.Arg(0)).Element("ExpiresAt") - DateTime.UtcNow).TotalSeconds).ToString()));
            Handle("KEEPAL", r =>
            {
                XElement s = ValidToken(r.Arg(0), "AgentSession");
                if (s == null || !(bool)s.Element("KeepAlive"))
                    return Fail(s == null ? ResultCode.InvalidToken : ResultCode.InvalidAction);
                s.SetElementValue("ExpiresAt", DateTime.UtcNow.AddSeconds(SessionSeconds));
                return Ok();
            });
            Handle("LOGOUT", r =>
            {
                XElement s = ValidToken(r.Arg(0), "AgentSession", "ExternalSession");
                return s == null ? Fail(ResultCode.InvalidToken) : Done(s.Remove);
            });
            Handle("TOKDET", r =>
            {
                XElement t = SessionAgent(r.Arg(0)) == null ? null : ValidToken(r.Arg(0));
                return new Answer { Fields = t == null ? new[] { "-1", "" } : new[] { Array.IndexOf(TokenKinds, t.Name.LocalName).ToString(), t.ToString() } };
            });
            HandleAgent("GETSRT", (r, a) => RestrictionXml(r.Arg(1)) is XElement x ? Bytes(Encoding.UTF8.GetBytes(x.ToString())) : NotFound);
            HandleAgent("LSTAUT", (r, a) =>
            {
                string[] agents = Split(r.Arg(1)), modules = Split(r.Arg(2));
                return Ok(new XElement("AuthenticationTokens", Sessions.Elements("AuthenticationToken").Where(t => MayHandle(a, AgentIdOf(t), "ViewAuthenticationTokens")
                    && (agents.Length == 0 || agents.Contains(AgentIdOf(t))) && (modules.Length == 0 || modules.Contains(V(t, "ModuleId"))))).ToString());
            });
            HandleAgent("SETAUT", (r, a) =>
            {
                XElement x = XElement.Parse(r.Arg(1));
                string token = V(x, "Token") ?? "";
                XElement t = PermanentToken(token);
                if (FindObject("Agent", AgentIdOf(x)) == null || t == null && token != "")
                    return NotFound;
                if (!MayHandle(a, AgentIdOf(x), "EditAuthenticationTokens") || t != null && !MayHandle(a, AgentIdOf(t), "EditAuthenticationTokens"))
                    return NoRight;
                t?.Remove();
                t = new XElement("AuthenticationToken", new XElement("Token", t == null ? Guid.NewGuid().ToString("N") : token), new XElement("UserId", AgentIdOf(x)),
                    x.Element("ModuleId"), new XElement("ExpiresAt", ((DateTime)x.Element("ExpiresAt")).ToUniversalTime()));
                Sessions.Add(t);
                return Ok(t.ToString());
            });
            HandleAgent("DELAUT", (r, a) =>
            {
                XElement t = PermanentToken(r.Arg(1));
                if (t == null)
                    return NotFound;
                return MayHandle(a, AgentIdOf(t), "EditAuthenticationTokens") ? Done(t.Remove) : NoRight;
            });
            HandleAgent("SUPACT", (r, a) => Done(() => Sessions.Add(new XElement("SupervisorAction", new XAttribute("AgentId", V(a, "Id")),
                new XAttribute("Args", string.Join(",", r.Args.Skip(1).Take(3))), r.Arg(4)))));
            Handle("GETLNG", r => Setting("Language", r.Arg(0)) is XElement l ? Ok(string.Join("\n", l.Elements("Text").Select(t => V(t, "Key") + "=" + t.Value))) : NotFound);
            HandleAgent("SRVTIM", (r, a) => Ok(DateTime.Now.ToString("o")));
            Handle("APFVER", r => Setting("AppFile", r.Arg(0)) is XElement f ? Ok(V(f, "Version")) : NotFound);
            HandleAgent("APFGET", (r, a) => Setting("AppFile", r.Arg(1)) is XElement f
                ? Bytes(File.ReadAllBytes(Path.Combine(DataFolder, "appfiles", V(f, "File"))), V(f, "File"), V(f, "Version")) : NotFound);
        }
    }
}
