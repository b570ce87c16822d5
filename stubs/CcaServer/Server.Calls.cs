// Calls: logged calls, recordings and their files, annotations, supervising agents, call events, CATI calls, statistics import (Calls section of data.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;

namespace CcaServer
{
    public partial class Server
    {
        private static readonly string[] CallFields = { "Id", "AgentId", "ListId", "ContactId", "Number", "Start", "Duration", "CallResult" };
        private bool _callEvents;
        private readonly HashSet<string> _madeRecordings = new HashSet<string>();
        private XElement CallsData => Data.Element("Calls");
        private static Answer SourcesMissing => Fail(ResultCode.XMLFileNotCreatedBecauseAnnotationSourcesMissingOrDontMatchXMLInstanceRecordingIDIsZero);

        private XElement CallItem(string name, string id) => ById(CallsData.Elements(name), id);

        private IEnumerable<XElement> Recordings => CallsData.Elements("Recording").Where(r => r.Element("DeleteAt") == null || (DateTime)r.Element("DeleteAt") > DateTime.Now);

        private XElement RecordingOf(string callId, string id = null) => Recordings.FirstOrDefault(r => V(r, "CallId") == callId && (id == null || V(r, "Id") == id));

        private static int SourceOf(XElement a) => (int)Enum.Parse(typeof(AnnotationSource), V(a, "Source"));

        private static List<int> Sources(string list) => Split(list).Select(int.Parse).ToList();

        private IEnumerable<XElement> AnnotationsOf(string callId) => CallsData.Elements("Annotation").Where(a => V(a, "CallId") == callId);

        private static XElement StatOf(XElement call, string name) => new XElement(name, call.Elements().Where(e => CallFields.Contains(e.Name.LocalName)));

        private string FoundCalls(Request r)
        {
            XElement condition = XElement.Parse(r.Arg(3));
            int max = int.Parse(r.Arg(2));
            var calls = CallsData.Elements("StatCall").Where(c => Matches(condition, n => V(c, n))).Skip(int.Parse(r.Arg(1)));
            return new XElement("Calls", (max > 0 ? calls.Take(max) : calls).Select(c => StatOf(c, "StatCall"))).ToString();
        }

        private XElement AddCall(params object[] values)
        {
            XElement call = new XElement("StatCall", CallFields.Select((n, i) => new XElement(n, values[i])));
            CallsData.Add(call);
            return call;
        }

        /// <summary>Null when the agent exists and the token's restriction views it, else the refusal.</summary>
        private Answer AgentRefused(string token, string id) => FindObject("Agent", id) == null ? NotFound
            : Views(token, CcaObjectType.Agent, id) == true ? null : NoRight;

        private Answer Logged(Answer answer, XElement agent, string name, params object[] content)
        {
            CallsData.Add(new XElement(name, new XAttribute("By", V(agent, "Id")), content));
            return answer;
        }

        /// <summary>Logs a step of the call and pushes it as CALEVT while call events are asked for (REGCEV).</summary>
        private void CallEvent(XElement call, string evt)
        {
            string now = DateTime.Now.ToString("s"), agent = V(call, "AgentId");
            call.Element("Steps").Add(new XElement("Step", new XElement("Time", now), new XElement("Event", evt), new XElement("AgentId", agent)));
            XElement group = FindObject("OutboundGroup", V(FindObject("Agent", agent)?.Element("Memberships"), "OutboundGroupId"));
            XElement live = new XElement("StatLiveCall", new XElement("CallId", V(call, "Id")), call.Element("AgentId"), group?.Element("TaskId"), call.Element("Number"), call.Element("Start"));
            if (_callEvents)
                Push("CALEVT", null, "0", V(call, "Id"), agent, evt, now, live.ToString());
        }

        private void RegisterCalls()
        {
            HandleAgent("CALFND", (r, a) => Ok(FoundCalls(r)));
            HandleAgent("CALFNS", (r, a) =>
            {
                Push("CALFNS", null, "0", r.Id.ToString(), FoundCalls(r));
                return Ok();
            });
            HandleAgent("CALDET", (r, a) => CallItem("StatCall", r.Arg(1)) is XElement c ? Ok(new XElement("CallDetails", StatOf(c, "Call"), new XElement("Steps", c.Element("Steps")?.Elements()),
                new XElement("RecordingIds", Recordings.Where(x => V(x, "CallId") == r.Arg(1)).Select(x => new XElement("long", V(x, "Id"))))).ToString()) : NotFound);
            HandleAgent("RECDET", (r, a) => RecordingOf(r.Arg(1), r.Arg(2)) is XElement x ? Ok(x.ToString()) : NotFound);
            HandleAgent("RECDDT", (r, a) =>
            {
                var dates = XElement.Parse(r.Arg(1)).Elements().Select(p => Tuple.Create(ById(Recordings, V(p, "Key")), V(p, "Value"))).ToList();
                if (r.Arg(2) != "1" && dates.Any(d => d.Item1 == null))
                    return NotFound;
                foreach (var d in dates.Where(d => d.Item1 != null))
                    d.Item1.SetElementValue("DeleteAt", d.Item2);
                return Ok();
            });
            HandleAgent("RECPST", (r, a) => Ok(new XElement("Statuses", CallsData.Elements("RecordingProcessingStatus")
                .Where(s => ById(Recordings, V(s, "RecordingId")) != null && MatchesFindArgs(r.Arg(1), n => V(s, n == "Date" ? "Updated" : n)))).ToString()));
            HandleAgent("ANOREC", (r, a) =>
            {
                XElement rec = RecordingOf(r.Arg(1));
                string file = rec == null ? "" : Path.Combine(DataFolder, "recordings", V(rec, "Name"));
                if (!File.Exists(file))
                    return Fail(ResultCode.ANORECRecordingFileNotFound);
                if (r.Arg(4) == "1" && Sources(r.Arg(3)).Except(AnnotationsOf(r.Arg(1)).Select(SourceOf)).Any())
                    return SourcesMissing;
                int type = int.Parse(r.Arg(6));
                string path = type == 0 ? file : Path.ChangeExtension(file, null) + "-" + (RecordingRequestType)type + Path.GetExtension(file);
                bool ready = type == 0 || _madeRecordings.Contains(path);
                if (!ready)
                {
                    File.Copy(file, path, true);
                    _madeRecordings.Add(path);
                    Push("ANORDY", null, "0", path, type.ToString());
                }
                return Fail(r.Arg(7) == "1" ? (ready ? ResultCode.RequestHandled : ResultCode.DownloadInProgress) : ready ? ResultCode.OK : ResultCode.Pending, V(rec, "Id"), path);
            });
            HandleAgent("DELREC", (r, a) =>
            {
                XElement rec = RecordingOf(r.Arg(1), r.Arg(2));
                if (rec == null || !Allowed(a, "DeleteRecordings"))
                    return rec == null ? NotFound : NoRight;
                return Done(rec.Remove);
            });
            HandleAgent("ANNSAV", (r, a) =>
            {
                XElement n = XElement.Parse(r.Arg(1)), old = CallItem("Annotation", V(n, "Id"));
                if (CallItem("StatCall", V(n, "CallId")) == null || V(n, "Id") != "0" && old == null || V(n, "RecordingId") != "0" && RecordingOf(V(n, "CallId"), V(n, "RecordingId")) == null)
                    return NotFound;
                n.Name = "Annotation";
                if (old == null)
                    n.SetElementValue("Id", CallsData.Elements("Annotation").Max(e => (long?)e.Element("Id")) + 1 ?? 1);
                old?.Remove();
                CallsData.Add(n);
                return Ok(V(n, "Id"));
            });
            HandleAgent("ANNGET", (r, a) =>
            {
                if (CallItem("StatCall", r.Arg(1)) == null)
                    return NotFound;
                XElement condition = XElement.Parse(r.Arg(2));
                List<int> wanted = Sources(r.Arg(3));
                if (r.Arg(4) == "1" && wanted.Except(AnnotationsOf(r.Arg(1)).Select(SourceOf)).Any())
                    return SourcesMissing;
                return Ok(new XElement("Annotations", AnnotationsOf(r.Arg(1)).Where(n => (wanted.Count == 0 || wanted.Contains(SourceOf(n))) && Matches(condition, f => V(n, f)))).ToString());
            });
            HandleAgent("ANNDEL", (r, a) => CallItem("Annotation", r.Arg(1)) is XElement n ? Done(n.Remove) : NotFound);
            HandleAgent("LISTIN", (r, a) =>
            {
                XElement call = CallsData.Elements("StatCall").LastOrDefault(c => c.Attribute("Live") != null && V(c, "AgentId") == r.Arg(1));
                return AgentRefused(r.Arg(0), r.Arg(1)) ?? (FindObject("Location", r.Arg(2)) == null ? NotFound : call == null ? Fail(ResultCode.InvalidAction)
                    : Logged(Ok(), a, "ListenIn", new XAttribute("Agent", r.Arg(1)), new XAttribute("Location", r.Arg(2)), new XAttribute("Call", V(call, "Id"))));
            });
            HandleAgent("SEEINA", (r, a) =>
            {
                string location = V(Objects("Location").FirstOrDefault(l => V(l.Element("ObjectState"), "CurrentAgentId") == r.Arg(1)), "Id");
                XElement screen = CallsData.Elements("Screen").FirstOrDefault(s => V(s, "Location") == location);
                string pass = new Random().Next(1000000, int.MaxValue).ToString();
                return AgentRefused(r.Arg(0), r.Arg(1)) ?? (screen == null ? NotFound : Logged(Ok(V(screen, "Host"), V(screen, r.Arg(2) == "1" ? "WsPort" : "Port"), pass),
                    a, "SeeIn", new XAttribute("Agent", r.Arg(1)), new XAttribute("Pass", pass)));
            });
            HandleAgent("SNDMSG", (r, a) =>
            {
                string[] to = Split(r.Arg(2));
                return (to.Length == 0 ? Fail(ResultCode.InvalidParameter) : to.Select(t => AgentRefused(r.Arg(0), t)).FirstOrDefault(x => x != null))
                    ?? Logged(Ok(), a, "Message", new XAttribute("To", r.Arg(2)), r.Arg(1));
            });
            HandleAgent("REGCEV", (r, a) => Done(() => _callEvents = r.Arg(1) == "1"));
            HandleAgent("CSMNCL", (r, a) =>
            {
                if (r.Arg(1).Trim() == "")
                    return Fail(ResultCode.InvalidParameter);
                XElement c = AddCall(CallsData.Elements("StatCall").Max(e => (long)e.Element("Id")) + 1, V(a, "Id"), 0, 0, r.Arg(1), DateTime.Now.ToString("s"), 0, 0);
                c.Add(new XAttribute("Live", "1"), new XElement("Tag", r.Arg(2)), new XElement("Steps"));
                CallEvent(c, "Start");
                CallEvent(c, "TaskStart");
                return Ok(V(c, "Id"));
            });
            HandleAgent("CENDTK", (r, a) =>
            {
                XElement c = CallItem("StatCall", r.Arg(1));
                if (c == null || c.Attribute("Live") == null || V(c, "AgentId") != V(a, "Id"))
                    return c == null ? NotFound : Fail(ResultCode.InvalidAction);
                c.SetAttributeValue("Live", null);
                c.SetElementValue("Duration", (int)(DateTime.Now - (DateTime)c.Element("Start")).TotalSeconds);
                c.SetElementValue("CallResult", r.Arg(2));
                c.Add(new XElement("SubResult", r.Arg(3)), new XElement("Fields", Properties(r.Arg(4)).Select(p => new XElement("Field", new XAttribute("Name", p[0]), p[1]))));
                CallEvent(c, "TaskEnd");
                CallEvent(c, "End");
                return Ok();
            });
            HandleAgent("STAIMP", (r, a) =>
            {
                var rows = Encoding.UTF8.GetString(r.Payload ?? new byte[0]).Split('\n').Select(l => l.Trim().Split(';')).Where(f => f.Length == 8 && long.TryParse(f[0], out _)).ToList();
                var missing = rows.SelectMany(f => new[] { Tuple.Create("Agent", f[1]), Tuple.Create("List", f[2]) }).Distinct()
                    .Where(t => t.Item2 != "0" && FindObject(t.Item1, t.Item2) == null).ToList();
                if (missing.Count > 0 && r.Arg(1) != "1")
                    return NotFound;
                foreach (var t in missing)
                {
                    XElement o = new XElement(t.Item1, new XElement("Id", t.Item2), new XElement("Name", t.Item1 + " " + t.Item2));
                    ObjectsRoot.Add(o);
                    PushObjectChanged(t.Item1, o);
                }
                foreach (string[] f in rows)
                {
                    CallItem("StatCall", f[0])?.Remove();
                    f[5] = DateTime.Parse(f[5], CultureInfo.InvariantCulture).ToString("s");
                    AddCall(f);
                }
                return Ok();
            });
        }
    }
}
