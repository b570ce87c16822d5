// Reports: definitions in the Reports section or uploaded with a Report object (OBJSET payload); rows from the StatCalls of Calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;

namespace CcaServer
{
    public partial class Server
    {
        private readonly Dictionary<long, Tuple<string, DateTime, byte[]>> _queries = new Dictionary<long, Tuple<string, DateTime, byte[]>>();

        private XElement ReportDef(string id) => ById(Data.Element("Reports").Elements("Report"), id);

        private static int Cmp(string a, string b) => long.TryParse(a, out long x) && long.TryParse(b, out long y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);

        /// <summary>Object type "0" (none) or "1" (agent) and id.</summary>
        private ResultCode ObjectAccess(string token, string type, string id)
        {
            if (type != "0" && (type != "1" || FindObject("Agent", id) == null))
                return ResultCode.ObjectNotFound;
            return type == "1" && Views(token, CcaObjectType.Agent, id) == false ? ResultCode.WebServiceAccessDenied : ResultCode.OK;
        }

        private ResultCode ReportAccess(Request req, out XElement def)
        {
            ResultCode rc = ObjectAccess(req.Arg(0), req.Arg(2), req.Arg(3));
            def = ReportDef(req.Arg(1));
            if (rc == ResultCode.OK && (def == null || FindObject("Report", req.Arg(1)) == null || (V(def, "Object") ?? "0") != req.Arg(2)))
                return ResultCode.ObjectNotFound;
            return rc == ResultCode.OK && Views(req.Arg(0), CcaObjectType.Report, req.Arg(1)) == false ? ResultCode.WebServiceAccessDenied : rc;
        }

        private static byte[] ReportFile(List<string[]> rows, string output)
        {
            XNamespace ns = "urn:schemas-microsoft-com:office:spreadsheet";
            if (output == "0")
                return Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>" + new XElement(ns + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ns), new XAttribute("xmlns", ns.NamespaceName),
                    new XElement(ns + "Worksheet", new XAttribute(ns + "Name", "Report"), new XElement(ns + "Table", rows.Select(row => new XElement(ns + "Row",
                        row.Select(c => new XElement(ns + "Cell", new XElement(ns + "Data", new XAttribute(ns + "Type", "String"), c)))))))));
            if (output == "1")
                return Encoding.UTF8.GetBytes(string.Concat(rows.Select(row => string.Join(",", row) + "\r\n")));
            string text = string.Concat(rows.Select(row => "(" + Regex.Replace(string.Join("  ", row), @"[\\()]", @"\$0") + ")' "));
            string[] objs = { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>", "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 4 0 R"
                + "/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Courier>>>>>>>>", "<</Length " + (text.Length + 30) + ">>stream\nBT/F1 10 Tf 12 TL 40 812 Td " + text + "ET\nendstream" };
            string pdf = "%PDF-1.4\n", xref = "xref\n0 5\n0000000000 65535 f \n";
            for (int i = 0; i < objs.Length; i++)
            {
                xref += pdf.Length.ToString("D10") + " 00000 n \n";
                pdf += i + 1 + " 0 obj" + objs[i] + "\nendobj\n";
            }
            return output == "2" ? Encoding.ASCII.GetBytes(pdf + xref + "trailer<</Size 5/Root 1 0 R>>\nstartxref\n" + pdf.Length + "\n%%EOF\n") : null;
        }

        private void RegisterReports()
        {
            var objSet = _handlers["OBJSET"];
            Handle("OBJSET", req =>
            {
                XElement file = req.Arg(1) == "Report" && req.Payload != null ? XElement.Parse(Encoding.UTF8.GetString(req.Payload)) : null;
                if (file != null && file.Name != "Report")
                    return Fail(ResultCode.InvalidParameter);
                Answer a = objSet(req);
                if (a.Code == 0 && file != null)
                {
                    ReportDef(a.Fields[1])?.Remove();
                    file.SetAttributeValue("Id", a.Fields[1]);
                    Data.Element("Reports").Add(file);
                }
                return a;
            });
            HandleAgent("REPPRM", (req, agent) =>
            {
                ResultCode rc = ReportAccess(req, out XElement def);
                return rc != ResultCode.OK ? Fail(rc) : Ok(new XElement("ReportParameters", def.Elements("ReportParameter")).ToString(SaveOptions.DisableFormatting));
            });
            HandleAgent("REPRUN", (req, agent) =>
            {
                ResultCode rc = ReportAccess(req, out XElement def);
                if (rc != ResultCode.OK)
                    return Fail(rc);
                Dictionary<string, string> values = Properties(req.Arg(5)).ToDictionary(p => p[0], p => p[1]);
                IEnumerable<XElement> calls = CallsData.Elements("StatCall").Where(c => V(c, "Live") != "1" && (req.Arg(2) == "0" || V(c, "AgentId") == req.Arg(3)));
                foreach (XElement p in def.Elements("ReportParameter"))
                {
                    string v = values.TryGetValue(V(p, "Name"), out string given) ? given : V(p, "DefaultValue"), field = V(p, "Field"), op = V(p, "Op");
                    bool date = V(p, "Type") == "DateTime";
                    if (v == null || date && !DateTime.TryParse(v, out _))
                        return Fail(ResultCode.ReportNotRun);
                    Func<XElement, int> cmp = c => date ? DateTime.Parse(V(c, field)).CompareTo(DateTime.Parse(v)) : Cmp(V(c, field), v);
                    calls = calls.Where(c => (op == "Min" ? -cmp(c) : op == "Max" ? cmp(c) : Math.Abs(cmp(c))) <= 0);
                }
                string group = V(def, "GroupBy");
                string[] columns = group == null ? V(def, "Columns").Split(',') : new[] { group, "Calls", "Duration" };
                List<string[]> rows = new List<string[]> { columns };
                rows.AddRange(group == null ? calls.Select(c => columns.Select(n => V(c, n)).ToArray()) : calls.GroupBy(c => V(c, group))
                    .OrderBy(g => g.Key, Comparer<string>.Create(Cmp)).Select(g => new[] { g.Key, g.Count() + "", g.Sum(c => long.Parse(V(c, "Duration"))) + "" }));
                byte[] file = ReportFile(rows, req.Arg(4));
                if (file == null)
                    return Fail(ResultCode.InvalidParameter);
                _queries[_queries.Count + 1] = Tuple.Create(V(agent, "Id"), DateTime.UtcNow.AddMilliseconds(300), file);
                return Ok(_queries.Count + "");
            });
            HandleAgent("REPSTP", (req, agent) =>
            {
                if (!_queries.TryGetValue(long.Parse(req.Arg(1)), out var q))
                    return Fail(ResultCode.QueryStatusUnavailable);
                if (q.Item1 != V(agent, "Id") && !Allowed(agent, "StopAnyReport"))
                    return Fail(ResultCode.WebServiceAccessDenied);
                _queries[long.Parse(req.Arg(1))] = Tuple.Create(q.Item1, q.Item2, (byte[])null);
                return Ok();
            });
            HandleAgent("REPDWN", (req, agent) =>
            {
                if (!long.TryParse(req.Arg(1), out long id) || !_queries.TryGetValue(id, out var q))
                    return NotFound;
                return q.Item3 == null ? Fail(ResultCode.ReportNotRun) : q.Item2 > DateTime.UtcNow ? Fail(ResultCode.DownloadInProgress) : Bytes(q.Item3);
            });
            HandleAgent("REPOBJ", (req, agent) =>
            {
                ResultCode rc = ObjectAccess(req.Arg(0), req.Arg(1), req.Arg(2));
                if (rc == ResultCode.OK && req.Arg(1) == "0")
                    rc = ResultCode.ObjectNotFound;
                return rc != ResultCode.OK ? Fail(rc) : Ok(new XElement("ObjectReports", Objects("Report").Where(o => V(ReportDef(V(o, "Id")), "Object") == "1"
                    && Views(req.Arg(0), CcaObjectType.Report, V(o, "Id")) != false).Select(o => new XElement("ObjectReport", o.Element("Id"), o.Element("Name")))).ToString(SaveOptions.DisableFormatting));
            });
        }
    }
}
