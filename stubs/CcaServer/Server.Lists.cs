// Calling lists: contacts (F: fields), external rows (Row), job runs, speech link states, keyword group entries (Lists section of data.xml); search conditions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.Shared;

namespace CcaServer;

public partial class Server
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private XElement ListsData => Data.Element("Lists");

    // As numbers or dates when both sides read as one, else as text ignoring case; null never matches.
    private static bool Compare(string a, string op, string b)
    {
        if (a == null || b == null)
            return false;
        if (op == "Contains")
            return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
        DateTimeStyles u = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        int c = double.TryParse(a, NumberStyles.Float, Inv, out double x) && double.TryParse(b, NumberStyles.Float, Inv, out double y) ? x.CompareTo(y)
            : DateTime.TryParse(a, Inv, u, out DateTime d) && DateTime.TryParse(b, Inv, u, out DateTime e) ? d.CompareTo(e) : string.Compare(a, b, true, Inv);
        return new[] { c == 0, c != 0, c < 0, c <= 0, c > 0, c >= 0 }[(int)Enum.Parse(typeof(FindOperator), op)];
    }

    // All (Or: any) of the conditions and nested conditions match; an empty condition matches.
    private static bool Matches(XElement condition, Func<string, string> field)
    {
        var r = condition.Elements("Conditions").Elements().Select(c => Compare(field(V(c, "Field") ?? ""), V(c, "Operator"), V(c, "Value")))
            .Concat(condition.Elements("NestedConditions").Elements().Select(n => Matches(n, field))).ToList();
        return r.Count == 0 || (V(condition, "Or") == "true" ? r.Contains(true) : !r.Contains(false));
    }

    // Every key matches (a key given twice: either value); After/Before bound field("Date").
    private static bool MatchesFindArgs(string findArgs, Func<string, string> field) =>
        string.IsNullOrWhiteSpace(findArgs) || XElement.Parse(findArgs).Elements().GroupBy(p => V(p, "Key")).All(g => g.Any(p =>
            Compare(field(g.Key == "After" || g.Key == "Before" ? "Date" : g.Key), g.Key == "After" ? "GreaterOrEqual" : g.Key == "Before" ? "Less" : "Equal", V(p, "Value"))));

    // The item's property of that name as text (dates "o").
    private static string Prop(object item, string name) => item.GetType().GetProperty(name)?.GetValue(item) switch
    {
        DateTime d => d.ToString("o"),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, Inv),
        var v => v?.ToString()
    };

    private void HandleList(string name, Func<Request, XElement, Answer> h) => HandleAgent(name, (r, a) => ListOf(r.Arg(1)) is XElement l ? h(r, l) : NotFound);

    // Arg 2: ids of contacts of the list, all known.
    private void HandleContacts(string name, Func<Request, XElement, List<XElement>, Answer> h) => HandleList(name, (r, l) =>
    {
        var cs = Split(r.Arg(2)).Select(i => ById(l.Elements("Contact"), i)).ToList();
        return cs.Contains(null) ? NotFound : h(r, l, cs);
    });

    // The element of a List object, made when missing; null for no such object.
    private XElement ListOf(string id)
    {
        if (FindObject("List", id) == null)
            return null;
        if (!(ById(ListsData.Elements("List"), id) is XElement l))
            ListsData.Add(l = new XElement("List", new XAttribute("Id", id)));
        return l;
    }

    private bool AgentOk(string id) => id == "0" || FindObject("Agent", id) != null;

    private static void SetField(XElement contact, string name, string value)
    {
        if (!(contact.Elements("F").FirstOrDefault(e => V(e, "N") == name) is XElement f))
            contact.Add(f = new XElement("F", new XAttribute("N", name)));
        f.Value = value;
    }

    // FieldUpdateType 0 None, 1 All, 2 the list's Dynamic fields, 3 its Export fields, 4 the names given.
    private static Func<string, bool> Chosen(XElement list, string type, string names) =>
        type == "0" || type == "1" ? n => type == "1"
        : (type == "4" ? names : V(list, type == "2" ? "Dynamic" : type == "3" ? "Export" : throw new ArgumentException(type)) ?? "").Split(',').Contains;

    private static void CopyRow(XElement row, XElement contact, Func<string, bool> chosen)
    {
        foreach (XElement f in row.Elements("F").Where(f => chosen(V(f, "N"))))
            SetField(contact, V(f, "N"), f.Value);
    }

    private static ListContact ToContact(XElement c) => new ListContact
    {
        Id = (long)c.Attribute("Id"), ListId = (long)c.Parent.Attribute("Id"), Priority = (double?)c.Attribute("Priority") ?? 0,
        CallNow = (bool?)c.Attribute("CallNow") ?? false, CallNowAgentId = (long?)c.Attribute("CallNowAgentId") ?? 0,
        Fields = c.Elements("F").Select(f => new ListContact.Field { Name = V(f, "N"), Value = f.Value }).ToList(),
        Appointment = CcaObjectSerializer.DeserializeObject<ListContact.AppointmentData>(c.Element("AppointmentData")?.ToString())
    };

    private XElement RunningJob(string type, string link) =>
        ListsData.Elements("JobInstance").FirstOrDefault(j => V(j, "JobType") == type && V(j, "JobLinkId") == link && j.Element("End") == null);

    private void RegisterLists()
    {
        HandleList("LSTRUN", (r, l) => Done(() => l.SetAttributeValue("Running", r.Arg(2) == "1")));
        HandleList("LSTEXT", (r, l) =>
        {
            var chosen = Chosen(l, r.Arg(2), r.Arg(3));
            long room = r.Arg(4) == "0" ? 0 : r.Arg(4) == "1" ? long.MaxValue : r.Arg(4) == "2" ? long.Parse(r.Arg(5)) : throw new ArgumentException(r.Arg(4));
            foreach (XElement row in l.Elements("Row").ToList())
                if (ById(l.Elements("Contact"), V(row, "Id")) is XElement c)
                    CopyRow(row, c, chosen);
                else if (room-- > 0)
                    l.Add(new XElement("Contact", row.Attribute("Id"), row.Elements()));
            return Ok();
        });
        HandleContacts("LCTEXT", (r, l, cs) =>
        {
            var chosen = Chosen(l, r.Arg(3), r.Arg(4));
            return Done(() => cs.ForEach(c => CopyRow(ById(l.Elements("Row"), V(c, "Id")) ?? new XElement("Row"), c, chosen)));
        });
        HandleList("LSTDBS", (r, l) => l.Attribute("Server") == null ? NotFound : Ok(DatabaseSettings("ListDatabaseSettings", l, r.Arg(2), true, "Server", "Database", "Table", "Login")));
        HandleAgent("LCTFND", (r, a) =>
        {
            var lists = r.Arg(1).Split(',').Select(ListOf).ToList();
            if (lists.Contains(null))
                return NotFound;
            long min = long.Parse(r.Arg(2)), max = long.Parse(r.Arg(3));
            XElement condition = XElement.Parse(r.Arg(4));
            var found = lists.SelectMany((l, i) => l.Elements("Contact").Select(ToContact).Where(c => i > 0 || c.Id >= min))
                .Where(c => Matches(condition, n => Prop(c, n) ?? c.Fields.FirstOrDefault(f => f.Name == n)?.Value));
            Push("LCTFND", null, "0", r.Id.ToString(), CcaObjectSerializer.SerializeObjects(max > 0 ? found.Take((int)max) : found, "Contacts"));
            return Ok();
        });
        HandleContacts("LCTNOW", (r, l, cs) => !AgentOk(r.Arg(4)) ? NotFound : Done(() => cs.ForEach(c =>
        {
            c.SetAttributeValue("CallNow", r.Arg(3) == "1");
            c.SetAttributeValue("CallNowAgentId", r.Arg(3) == "1" ? r.Arg(4) : "0");
        })));
        HandleContacts("LCTPRI", (r, l, cs) => Done(() => cs.ForEach(c => c.SetAttributeValue("Priority", double.Parse(r.Arg(3), Inv)))));
        HandleContacts("LCTFLD", (r, l, cs) => r.Arg(3) == "" ? Fail(ResultCode.InvalidParameter) : Done(() => cs.ForEach(c => SetField(c, r.Arg(3), r.Arg(4)))));
        HandleContacts("LCTSPF", (r, l, cs) => V(l, ((ListFieldRoleSetting)int.Parse(r.Arg(3))).ToString()) is string field
            ? Done(() => cs.ForEach(c => SetField(c, field, r.Arg(4)))) : Fail(ResultCode.InvalidParameter));
        HandleContacts("LCTAPG", (r, l, cs) => Ok(cs[0].Element("AppointmentData")?.ToString() ?? ""));
        HandleContacts("LCTAPS", (r, l, cs) => !AgentOk(r.Arg(4)) ? NotFound : Done(() =>
        {
            cs[0].SetElementValue("AppointmentData", null);
            cs[0].Add(new XElement("AppointmentData", new XElement("Time", DateTime.Parse(r.Arg(3), Inv, DateTimeStyles.RoundtripKind)), new XElement("AgentId", r.Arg(4)), new XElement("Manual", r.Arg(5) == "1")));
        }));
        HandleContacts("LCTAPD", (r, l, cs) => cs[0].Element("AppointmentData") is XElement a && V(a, "Manual") == "true" ? Done(a.Remove) : NotFound);

        HandleAgent("JOBRUN", (r, a) =>
        {
            string type = ((JobType)int.Parse(r.Arg(1))).ToString();
            if (FindObject(type == "ListJob" ? "JobLink" : type == "SpeechJob" ? "SpeechJobLink" : throw new ArgumentException(type), r.Arg(2)) == null)
                return NotFound;
            XElement run = RunningJob(type, r.Arg(2));
            if ((run == null) != (r.Arg(3) == "1"))
                return Fail(ResultCode.InvalidAction);
            if (run != null)
                run.Add(new XElement("End", DateTime.UtcNow), new XElement("Result", "Stopped"));
            else
                ListsData.Add(new XElement("JobInstance", new XElement("Id", ListsData.Elements("JobInstance").Max(j => (long?)j.Element("Id")) + 1 ?? 1),
                    new XElement("JobType", type), new XElement("JobLinkId", r.Arg(2)), new XElement("Start", DateTime.UtcNow)));
            return Ok();
        });
        HandleAgent("JOBINS", (r, a) => Ok(new XElement("JobInstances", ListsData.Elements("JobInstance")
            .Where(j => MatchesFindArgs(r.Arg(1), n => n == "Running" ? (j.Element("End") == null).ToString() : V(j, n == "Date" ? "Start" : n)))).ToString()));
        HandleAgent("JOBRPS", (r, a) => Ok(new XElement("States", Objects("SpeechJobLink").Select(o => V(o, "Id")).Select(id => new XElement("RecordingProcessingJobLinkState",
            new XElement("JobLinkId", id), new XElement("Running", RunningJob("SpeechJob", id) != null),
            new[] { "Done", "Pending" }.Select(s => new XElement(s == "Done" ? "Processed" : s, CallsData.Elements("RecordingProcessingStatus").Count(p => V(p, "JobLinkId") == id && V(p, "Status") == s)))))
            .Where(s => MatchesFindArgs(r.Arg(1), n => V(s, n)))).ToString()));
        HandleAgent("SKGUSE", (r, a) =>
        {
            if (FindObject("SpeechKeywordGroup", r.Arg(1)) == null)
                return NotFound;
            var used = ListsData.Elements("KeywordGroupEntry").Where(e => V(e, "GroupId") == r.Arg(1)).ToList();
            return Ok(string.Join(",", used.Select(e => V(e, "SpeechJobId")).Distinct()), string.Join(",", used.Select(e => V(e, "Id"))));
        });
    }
}
