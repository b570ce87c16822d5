// Surveys: task files (data/surveys/, held in memory), interviews (R: answer to question Q), feedback, supervisor actions (Surveys section of data.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;

namespace CcaServer;

public partial class Server
{
    private readonly Dictionary<long, XElement> _surveyFiles = new(), _pendingSurveyFiles = new();
    private XElement SurveysData => Data.Element("Surveys");

    /// <summary>The task file of a survey task (read once from data/surveys/); null when unknown.</summary>
    public XElement SurveyFile(long taskId)
    {
        XElement survey = ById(SurveysData.Elements("Survey"), taskId.ToString());
        if (survey != null && !_surveyFiles.ContainsKey(taskId))
            _surveyFiles[taskId] = XElement.Load(Path.Combine(DataFolder, V(survey, "File")));
        return survey == null ? null : _surveyFiles[taskId];
    }

    public byte[] SurveyFileBytes(long taskId) => Encoding.UTF8.GetBytes(SurveyFile(taskId).ToString());

    /// <summary>A task's file: its survey's task file, the file given with its OBJSET, or the seeded one in data/scripts/; null when it has none.</summary>
    private byte[] TaskFile(string id, out string name)
    {
        XElement survey = ById(SurveysData.Elements("Survey"), id), task = new[] { "SurveyTask", "VBScriptTask", "CTScriptTask" }.Select(t => FindObject(t, id)).FirstOrDefault(t => t != null);
        name = survey != null ? Path.GetFileName(V(survey, "File")) : V(task, "FileName") ?? "";
        string seeded = Path.Combine(DataFolder, "scripts", name);
        return survey != null ? SurveyFileBytes(Sid(survey)) : task?.Element("File") != null ? Convert.FromBase64String(V(task, "File")) : task != null && File.Exists(seeded) ? File.ReadAllBytes(seeded) : null;
    }

    /// <summary>After a change of the task file: pushes QUOUPD and the task's OBJUPD.</summary>
    private void SurveyFileChanged(long taskId)
    {
        Push("QUOUPD", null, "0", taskId.ToString());
        if (FindObject("SurveyTask", taskId) is XElement task)
            PushObjectChanged("SurveyTask", task);
    }

    private static string Crc(byte[] data) => new Crc32().ComputeHash(data).ToString();

    private static long Sid(XElement survey) => (long)survey.Attribute("Id");

    private XElement Question(XElement survey, string id) => ById(SurveyFile(Sid(survey)).Elements("Question"), id);

    private static XElement Interview(XElement survey, string id) => ById(survey.Elements("Interview"), id);

    private static bool Within(XElement item, string after, string before) =>
        (string.IsNullOrEmpty(after) || (DateTime?)item.Attribute("Date") >= (DateTime)new XAttribute("D", after)) && (string.IsNullOrEmpty(before) || (DateTime?)item.Attribute("Date") <= (DateTime)new XAttribute("D", before));

    /// <summary>Code OK, Answer[1] the result.</summary>
    private static Answer Reply(ResultCode result, string message) => new Answer { Fields = new[] { ((int)result).ToString(), message } };

    /// <summary>Args token, survey id: both are checked first.</summary>
    private void HandleSurvey(string name, Func<Request, XElement, Answer> handler) =>
        HandleAgent(name, (r, a) => ById(SurveysData.Elements("Survey"), r.Arg(1)) is XElement s ? handler(r, s) : NotFound, ResultCode.AuthenticateFailed_InvalidToken);

    /// <summary>The survey's interviews of the comma-separated ids; null when one is unknown.</summary>
    private static List<XElement> Interviews(XElement survey, string ids)
    {
        List<XElement> found = Split(ids).Select(id => Interview(survey, id)).ToList();
        return found.Contains(null) ? null : found;
    }

    private static IEnumerable<XElement> Searched(XElement survey) => survey.Elements("Interview").Where(i => V(i, "Deleted") != "1");

    /// <summary>XML: the interview with SurveyId; .dat: PropertyList of its attributes and Q&lt;question id&gt; = answer.</summary>
    private static byte[] InterviewData(XElement survey, XElement interview, bool xml, bool anonymize)
    {
        XElement copy = new XElement(interview);
        copy.SetAttributeValue("SurveyId", V(survey, "Id"));
        PropertyList dat = new PropertyList();
        foreach (XAttribute a in copy.Attributes())
            dat[a.Name.LocalName] = a.Value = anonymize && (a.Name == "ContactId" || a.Name == "PhoneNumber") ? "" : a.Value;
        foreach (XElement answer in copy.Elements("R"))
            dat["Q" + V(answer, "Q")] = answer.Value;
        return Encoding.UTF8.GetBytes(xml ? copy.ToString() : dat.ToString());
    }

    private ResultCode StoreInterview(XElement survey, XElement interview)
    {
        if (interview.Name != "Interview" || !long.TryParse(V(interview, "Id"), out _))
            return ResultCode.ErroneousInterviewFormat_E023;
        if (interview.Elements("R").Any(a => Question(survey, V(a, "Q")) == null))
            return ResultCode.QuestionNotFound;
        interview.SetAttributeValue("SurveyId", null);
        Interview(survey, V(interview, "Id"))?.Remove();
        survey.Add(interview);
        return ResultCode.OK;
    }

    /// <summary>Adds delta to Observed of the quota node and of the nodes below that the interview's answers fall in.</summary>
    private static void Observe(XElement node, XElement interview, int delta)
    {
        if (!FitsQuotaNode(node, q => interview.Elements("R").FirstOrDefault(a => V(a, "Q") == V(q, "QuestionId"))?.Value))
            return;
        node.SetAttributeValue("Observed", ((int?)node.Attribute("Observed") ?? 0) + delta);
        foreach (XElement child in node.Elements("Node"))
            Observe(child, interview, delta);
    }

    private XElement Feedback(Request r) => SurveysData.Elements("Feedback").FirstOrDefault(f => V(f, "Id") == r.Arg(2) && V(f, "SurveyId") == r.Arg(1));

    private void RegisterSurveys()
    {
        HandleAgent("REQTSK", (r, a) =>
        {
            byte[] file = TaskFile(r.Arg(1), out string name);
            if (file == null)
                return NotFound;
            if (Views(r.Arg(0), CcaObjectType.Survey, r.Arg(1)) == false)
                return Fail(ResultCode.WebServiceAccessDenied);
            byte[] chunk = file.Skip(int.Parse(r.Arg(2))).Take(int.Parse(r.Arg(3))).ToArray();
            return Bytes(chunk, name, file.Length.ToString(), chunk.Length.ToString(), Crc(chunk));
        }, ResultCode.AuthenticateFailed_InvalidToken);
        foreach (string name in new[] { "SVAGID", "SVAQDT", "SVAUPI", "SVADEI" })
            HandleSurvey(name, (r, s) =>
            {
                List<XElement> interviews = name == "SVAQDT" ? new List<XElement>() : Interviews(s, r.Arg(2));
                if (interviews == null || name == "SVAQDT" && Question(s, r.Arg(2)) == null)
                    return NotFound;
                if (name == "SVADEI")
                    interviews.ForEach(i => i.SetAttributeValue("Deleted", "1"));
                return Done(() => SurveysData.Add(new XElement("Action", new XAttribute("Name", name), new XAttribute("AgentId", V(SessionAgent(r.Arg(0)), "Id")),
                    new XAttribute("SurveyId", r.Arg(1)), new XAttribute("Ids", r.Arg(2)), new XAttribute("Comment", r.Arg(3)), new XAttribute("At", DateTime.UtcNow.ToString("o")))));
            });
        HandleSurvey("SURWEB", (r, s) =>
        {
            if (FindObject("WebConnection", r.Arg(2)) == null)
                return NotFound;
            if (r.Arg(3) == "1")
                s.SetAttributeValue("Web", r.Arg(2));
            if (V(s, "Web") != r.Arg(2))
                return Fail(ResultCode.ObjectNotFound, "survey " + r.Arg(1) + " is not on web connection " + r.Arg(2));
            s.SetAttributeValue("Online", r.Arg(4));
            return Ok("");
        });
        HandleSurvey("RELSUR", (r, s) =>
        {
            s.SetAttributeValue("ReloadedAt", DateTime.UtcNow.ToString("o"));
            if (r.Arg(2) == "1")
                s.SetAttributeValue("ListsReloadedAt", DateTime.UtcNow.ToString("o"));
            return Ok("");
        });
        HandleSurvey("SURUNC", (r, s) =>
        {
            long id = Sid(s);
            XElement content, old = SurveyFile(id);
            if (r.Arg(2) != "0" && !_pendingSurveyFiles.TryGetValue(id, out content))
                return NotFound;
            if (r.Arg(2) == "0")
            {
                if (r.Payload == null || Crc(r.Payload) != r.Arg(3))
                    return Fail(ResultCode.ReceivedExceededChunkSize);
                content = XElement.Parse(Encoding.UTF8.GetString(r.Payload));
                if (content.Name != "Survey" || V(content, "Id") != r.Arg(1))
                    return Reply(ResultCode.ErrorUpdatingSurtFileInSurveyCenter, "not a survey document of survey " + r.Arg(1));
                if (content.Element("Quota") == null)
                    content.Add(old.Element("Quota"));
                string removed = string.Join(",", old.Elements("Question").Select(q => V(q, "Id")).Where(q => ById(content.Elements("Question"), q) == null));
                _pendingSurveyFiles[id] = content;
                if (removed != "")
                    return Reply(ResultCode.NoError_TaskMetadataWarning, "questions removed: " + removed);
            }
            if (r.Arg(2) != "2")
            {
                _surveyFiles[id] = _pendingSurveyFiles[id];
                SurveyFileChanged(id);
            }
            _pendingSurveyFiles.Remove(id);
            return Ok("");
        });
        HandleSurvey("SURDBS", (r, s) => Ok(DatabaseSettings("SurveyDatabaseSettings", s, r.Arg(2), false, "Server", "Database", "Login")));
        HandleSurvey("SURFIS", (r, s) =>
        {
            XElement f = XElement.Parse(r.Arg(2));
            string completed = V(f, "Completed");
            Push("SURFIR", null, "0", r.Id.ToString(), string.Join(",", Searched(s).Where(i => Within(i, V(f, "After"), V(f, "Before"))
                && (string.IsNullOrEmpty(completed) || V(i, "Completed") == (completed == "true" ? "1" : "0"))).Select(i => V(i, "Id"))));
            return Ok();
        });
        HandleSurvey("SURINT", (r, s) => Interview(s, r.Arg(2)) is XElement i ? Bytes(InterviewData(s, i, r.Arg(3) == "1", r.Arg(4) == "1")) : NotFound);
        HandleAgent("FASINS", (r, a) =>
        {
            string field = new[] { "Id", "ContactId", "PhoneNumber" }[int.Parse(r.Arg(1))], value = r.Arg(3).ToLowerInvariant();
            var found = SurveysData.Elements("Survey").SelectMany(s => Searched(s).Select(i => new { s, i, v = (V(i, field) ?? "").ToLowerInvariant() }))
                .Where(x => r.Arg(2) == "0" ? x.v == value : r.Arg(2) == "1" ? x.v.Contains(value) : x.v.StartsWith(value));
            Push("FASINR", null, "0", r.Id.ToString(), new XElement("Interviews", found.Select(x => new XElement("SurveyInterviewData",
                new XElement("SurveyId", V(x.s, "Id")), new XElement("InterviewId", V(x.i, "Id"))))).ToString());
            return Ok();
        }, ResultCode.AuthenticateFailed_InvalidToken);
        HandleSurvey("DELINT", (r, s) => Interview(s, r.Arg(2)) is XElement i ? Done(i.Remove) : NotFound);
        HandleSurvey("UPDQON", (r, s) =>
        {
            XElement update = XElement.Parse(r.Arg(2)), question = Question(s, V(update, "Id"));
            if (question == null)
                return Fail(ResultCode.QuestionNotFound);
            foreach (string name in new[] { "Type", "AlwaysLinkExclusiveResponses", "RotationSeed", "Shortcut" }.Where(n => !string.IsNullOrEmpty(V(update, n))))
                question.SetAttributeValue(name, V(update, name));
            foreach (string part in new[] { "Caption", "Response" }.Where(p => update.Elements(p).Any()))
                question.Elements(part).Remove();
            question.Add(update.Elements());
            question.ReplaceNodes(question.Elements("Caption").ToList(), question.Elements("Response").ToList());
            SurveyFileChanged(Sid(s));
            return Ok(question.ToString());
        });
        HandleSurvey("SURQDT", (r, s) =>
        {
            string[] questions = Split(r.Arg(2)), interviews = Split(r.Arg(3));
            var found = s.Elements("Interview").Where(i => (interviews.Length == 0 || interviews.Contains(V(i, "Id"))) && Within(i, r.Arg(4), r.Arg(5))
                && (r.Arg(6) == "" || (long)i.Attribute("Id") >= long.Parse(r.Arg(6)))).OrderBy(i => (long)i.Attribute("Id")).Take(r.Arg(7) == "" ? int.MaxValue : int.Parse(r.Arg(7)));
            return Ok(new XElement("QuestionDataList", found.SelectMany(i => i.Elements("R").Where(a => questions.Length == 0 || questions.Contains(V(a, "Q")))
                .Select(a => new XElement("QuestionData", new XElement("QuestionId", V(a, "Q")), new XElement("Value", a.Value), new XElement("InterviewId", V(i, "Id")))))).ToString());
        });
        HandleSurvey("SURUIS", (r, s) =>
        {
            var updates = XElement.Parse(r.Arg(2)).Elements().SelectMany(u => u.Elements("Responses").Elements()
                .Select(a => new { i = Interview(s, V(u, "InterviewId")), q = V(a, "QuestionId"), v = V(a, "Value") })).ToList();
            if (updates.Any(x => x.i == null))
                return NotFound;
            if (updates.Any(x => Question(s, x.q) == null))
                return Fail(ResultCode.QuestionNotFound);
            foreach (var x in updates)
            {
                x.i.Elements("R").Where(e => V(e, "Q") == x.q).Remove();
                x.i.Add(x.v == "" ? null : new XElement("R", new XAttribute("Q", x.q), x.v));
            }
            return Ok();
        });
        HandleSurvey("SURCPL", (r, s) =>
        {
            List<XElement> changed = Interviews(s, r.Arg(2))?.Where(i => V(i, "Completed") != r.Arg(3)).ToList();
            if (changed == null)
                return NotFound;
            XElement quota = SurveyFile(Sid(s)).Element("Quota");
            foreach (XElement interview in changed)
            {
                interview.SetAttributeValue("Completed", r.Arg(3));
                foreach (XElement node in quota?.Elements("Node") ?? new XElement[0])
                    Observe(node, interview, r.Arg(3) == "1" ? 1 : -1);
            }
            if (changed.Count > 0 && quota != null)
                SurveyFileChanged(Sid(s));
            return Ok();
        });
        HandleAgent("SURFBK", (r, a) =>
        {
            XElement c = XElement.Parse(r.Arg(3));
            var found = SurveysData.Elements("Feedback").Where(f => new[] { "SurveyId", "AgentId" }.All(n => V(c, n) is "" or null || V(c, n) == V(f, n))
                && Within(f, V(c, "After"), V(c, "Before"))).OrderBy(f => (long)f.Attribute("Id")).Skip(int.Parse(r.Arg(1))).Take(int.Parse(r.Arg(2)));
            return Ok(new XElement("SurveyFeedbacks", found.Select(f => new XElement("SurveyFeedback", new[] { "Id", "SurveyId", "InterviewId", "AgentId", "Date", "Comment" }
                .Select(n => new XElement(n, V(f, n))), new XElement("HasScreenshot", f.Element("Screenshot") != null)))).ToString());
        }, ResultCode.AuthenticateFailed_InvalidToken);
        HandleSurvey("SURFBS", (r, s) => Feedback(r)?.Element("Screenshot") is XElement png ? Bytes(Convert.FromBase64String(png.Value)) : NotFound);
        HandleSurvey("SURFBI", (r, s) => Interview(s, V(Feedback(r), "InterviewId")) is XElement i ? Bytes(InterviewData(s, i, true, false)) : NotFound);
        Handle("SNDINT", r =>
        {
            if (!(ById(SurveysData.Elements("Survey"), r.Arg(0)) is XElement s))
                return NotFound;
            if (r.Payload == null || r.Arg(2) != r.Payload.Length.ToString())
                return Fail(ResultCode.InvalidParameter);
            XElement interview = new XElement("Interview", Properties(Encoding.UTF8.GetString(r.Payload))
                .Select(p => p[0].StartsWith("Q") ? (object)new XElement("R", new XAttribute("Q", p[0].Substring(1)), p[1]) : new XAttribute(p[0], p[1])));
            return Fail(r.Arg(3) != Crc(SurveyFileBytes(Sid(s))) ? ResultCode.ObjectWasModified : StoreInterview(s, interview));
        });
        HandleSurvey("AFCINT", (r, s) => Fail(StoreInterview(s, XElement.Parse(Encoding.UTF8.GetString(r.Payload ?? new byte[0])))));
    }
}
