// Configuration objects (Objects section of data.xml): OBJGET, OBJSET, OBJDEL, LSTEVT, REGEVT, OBJUPD and OBJEVT pushes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;

namespace CcaServer
{
    public partial class Server
    {
        private static readonly string[] ObjectEvents = { "Changed", "StateChanged", "Deleted" };
        private static readonly string[] Hidden = { "Password", "SupervisorRestriction", "File" };
        private readonly HashSet<string> _registeredEvents = new HashSet<string>();

        private XElement ObjectsRoot => Data.Element("Objects");

        public IEnumerable<XElement> Objects(string type) => ObjectsRoot.Elements(type).ToList();

        public XElement FindObject(string type, object value, string field = "Id") => ObjectsRoot.Elements(type).FirstOrDefault(o => V(o, field) == value?.ToString());

        private void PushObjectChanged(string type, XElement obj) => Push("OBJUPD", null, "0", type, Public(obj).ToString(SaveOptions.DisableFormatting));

        private void RaiseObjectEvent(string type, long id, string eventName, string data)
        {
            if (_registeredEvents.Contains(type + "|" + eventName) || _registeredEvents.Contains("all|" + eventName))
                Push("OBJEVT", null, "0", type, id.ToString(), eventName, data);
        }

        private static XElement Public(XElement obj)
        {
            XElement copy = new XElement(obj);
            copy.Elements().Where(e => Hidden.Contains(e.Name.LocalName)).Remove();
            return copy;
        }

        private static bool IsModel(string type, out CcaObjectType ct)
        {
            Type t = typeof(BaseCcaObject).Assembly.GetType("ContactCenter.Models.CcaObject." + type);
            return Enum.TryParse(type, out ct) && t != null && typeof(BaseCcaObject).IsAssignableFrom(t);
        }

        /// <summary>Null when the type is known and the token's restriction allows the change; else the refusal.</summary>
        private Answer CheckSet(Request r, Func<SupervisorRestriction, CcaObjectType, bool> allowed)
        {
            if (!IsModel(r.Arg(1), out CcaObjectType ct))
                return Fail(ResultCode.InvalidParameter);
            SupervisorRestriction sr = RestrictionOf(r.Arg(0));
            return sr != null && allowed(sr, ct) ? null : NoRight;
        }

        private void RegisterObjects()
        {
            HandleAgent("OBJGET", (r, a) =>
            {
                if (!IsModel(r.Arg(1), out _))
                    return Fail(ResultCode.InvalidParameter);
                string[] ids = Split(r.Arg(2)), props = Split(r.Arg(3));
                List<XElement> found = ids.Length == 0 ? Objects(r.Arg(1)).ToList() : ids.Select(i => FindObject(r.Arg(1), i)).ToList();
                if (found.Contains(null))
                    return NotFound;
                string[] off = r.Arg(4) == "" ? new string[0] : XElement.Parse(r.Arg(4)).Elements().Where(e => e.Value == "false").Select(e => e.Name.LocalName).ToArray();
                return Ok(new XElement("Objects", found.Select(o =>
                {
                    XElement c = Public(o);
                    c.Elements().Where(e => e.Name != "Id" && (props.Length > 0 && !props.Contains(e.Name.LocalName) || off.Contains(e.Name.LocalName))).Remove();
                    return c;
                })).ToString(SaveOptions.DisableFormatting));
            });

            HandleAgent("OBJSET", (r, a) =>
            {
                XElement given = XElement.Parse(r.Arg(3));
                long id = (long)given.Element("Id");
                string type = r.Arg(1);
                string[] props = Split(r.Arg(2));
                XElement obj = FindObject(type, id);
                Answer refused = CheckSet(r, (sr, ct) => id == 0 ? sr.IsAllowNew(ct) : sr.IsAllow(SupervisorRestriction.Option.Edit, ct, id));
                if (refused != null || id != 0 && obj == null)
                    return refused ?? NotFound;
                XElement content = r.Payload != null && type == "SurveyTask" && SurveyFile(id) != null ? XElement.Parse(Encoding.UTF8.GetString(r.Payload)) : null;
                if (obj == null)
                {
                    id = ObjectsRoot.Elements().Elements("Id").Select(e => (long)e).DefaultIfEmpty().Max() + 1;
                    ObjectsRoot.Add(obj = new XElement(type, new XElement("Id", id)));
                }
                XElement changed = new XElement(type, new XElement("Id", id));
                foreach (XElement e in given.Elements().Where(e => e.Name != "Id" && (props.Length == 0 || props.Contains(e.Name.LocalName)) && !XNode.DeepEquals(obj.Element(e.Name), e)))
                {
                    if (obj.Element(e.Name) == null)
                        obj.Add(e);
                    else
                        obj.Element(e.Name).ReplaceWith(e);
                    changed.Add(e);
                }
                if (content != null)
                {
                    _surveyFiles[id] = content;
                    SurveyFileChanged(id);
                }
                else if (r.Payload != null)
                    obj.SetElementValue("File", Convert.ToBase64String(r.Payload));
                if (changed.Elements().Count() > 1)
                {
                    PushObjectChanged(type, changed);
                    RaiseObjectEvent(type, id, "Changed", changed.ToString(SaveOptions.DisableFormatting));
                    if (changed.Element("ObjectState") != null)
                        RaiseObjectEvent(type, id, "StateChanged", changed.Element("ObjectState").ToString(SaveOptions.DisableFormatting));
                }
                return Ok(id.ToString(), Public(obj).ToString(SaveOptions.DisableFormatting));
            });

            HandleAgent("OBJDEL", (r, a) =>
            {
                long id = long.Parse(r.Arg(2));
                XElement obj = FindObject(r.Arg(1), id);
                Answer refused = CheckSet(r, (sr, ct) => sr.IsAllowDelete(ct));
                if (refused != null || obj == null)
                    return refused ?? NotFound;
                obj.Remove();
                if (r.Arg(1) == "Report")
                    ReportDef(r.Arg(2))?.Remove();
                PushObjectChanged(r.Arg(1), new XElement(r.Arg(1), new XAttribute("Deleted", "true"), new XElement("Id", id)));
                RaiseObjectEvent(r.Arg(1), id, "Deleted", "");
                return Ok();
            });

            HandleAgent("LSTEVT", (r, a) => Ok(string.Join(",", ObjectEvents)));

            HandleAgent("REGEVT", (r, a) =>
            {
                if (!Enum.TryParse(r.Arg(1), out CcaObjectType _) || !ObjectEvents.Contains(r.Arg(2)))
                    return Fail(ResultCode.InvalidEvent);
                _registeredEvents.Add(r.Arg(1) + "|" + r.Arg(2));
                return Ok();
            });
        }
    }
}
