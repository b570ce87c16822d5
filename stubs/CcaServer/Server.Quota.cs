// Quota: saving a task file's <Quota>, availability in a list's contacts, allocations to brokers and agents (Quota section of data.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ContactCenter.Enums;

namespace CcaServer
{
    public partial class Server
    {
        private static string ContactField(XElement contact, string name) => contact.Elements("F").FirstOrDefault(f => string.Equals(V(f, "N"), name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>Whether the value of the node's question (valueOf its Question node) falls in the node alone.</summary>
        private static bool FitsQuotaNode(XElement node, Func<XElement, string> valueOf)
        {
            string type = V(node, "Type"), value = valueOf(node.AncestorsAndSelf("Node").First(n => V(n, "Type") == "Question"));
            if (type == "Group")
                return node.Elements("Node").Any(n => FitsQuotaNode(n, valueOf));
            return value != null && (type == "Question" || type == "Response" && value.Split(';').Contains(V(node, "ResponseId"))
                || type == "Range" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= (double)node.Attribute("Min") && d <= (double)node.Attribute("Max"));
        }

        /// <summary>Checks mode and quota token, then gives the handler the allocations of that task, token and mode.</summary>
        private void HandleAllocation(string name, Func<Request, List<XElement>, Answer> handler)
        {
            HandleSurvey(name, (r, s) =>
            {
                if (r.Arg(3) != "1" && r.Arg(3) != "2")
                    return Fail(ResultCode.InvalidParameter);
                if (SurveyFile(Sid(s)).Element("Quota")?.Descendants("Node").Any(n => V(n, "Token") == r.Arg(2)) != true)
                    return Fail(ResultCode.NotFound);
                return handler(r, Data.Element("Quota").Elements("Allocation").Where(a => V(a, "Task") == r.Arg(1) && V(a, "Token") == r.Arg(2) && V(a, "Mode") == r.Arg(3)).ToList());
            });
        }

        private void RegisterQuota()
        {
            HandleSurvey("SAVQUO", (r, s) =>
            {
                byte[] data = r.Payload ?? new byte[0];
                XElement quota = data.Length.ToString() == r.Arg(2) && Crc(data) == r.Arg(3) ? XElement.Parse(Encoding.UTF8.GetString(data)) : null;
                if (quota?.Name != "Quota")
                    return Fail(ResultCode.InvalidParameter);
                foreach (XElement node in quota.Descendants("Node"))
                    node.SetAttributeValue("Observed", 0);
                foreach (XElement interview in s.Elements("Interview").Where(i => V(i, "Completed") == "1"))
                    foreach (XElement node in quota.Elements("Node"))
                        Observe(node, interview, 1);
                XElement file = SurveyFile(Sid(s));
                file.Element("Quota")?.Remove();
                file.Add(quota);
                SurveyFileChanged(Sid(s));
                return Ok();
            });
            HandleSurvey("QUOAVL", (r, s) =>
            {
                XElement file = SurveyFile(Sid(s)), list = ById(ListsData.Elements("List"), r.Arg(2));
                int mode = Array.IndexOf(new[] { "0", "1", "2" }, r.Arg(3));
                if (list == null || mode < 0)
                    return list == null ? NotFound : Fail(ResultCode.InvalidParameter);
                List<XElement> contacts = list.Elements("Contact").Where(c => (ContactField(c, "Mode") ?? "Cati") == new[] { "Cati", "Web", "Face" }[mode]).ToList();
                List<string> done = CallsData.Elements("StatCall").Where(c => V(c, "ListId") == r.Arg(2) && c.Attribute("Live") == null
                    && new[] { "0", "5", "6", "7" }.Contains(V(c, "CallResult"))).Select(c => V(c, "ContactId")).ToList();
                MemoryStream bytes = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(bytes);
                foreach (XElement node in file.Descendants("Quota").Descendants("Node"))
                {
                    List<XElement> path = node.AncestorsAndSelf("Node").ToList();
                    List<XElement> inNode = contacts.Where(c => path.All(n => FitsQuotaNode(n, q => ContactField(c, V(ById(file.Elements("Question"), V(q, "QuestionId")), "Shortcut"))))).ToList();
                    bool full = path.Any(n => (int?)n.Attribute("Target") <= ((int?)n.Attribute("Observed") ?? 0));
                    writer.Write((int)node.Attribute("Token"));
                    writer.Write(inNode.Count);
                    writer.Write(full ? 0 : inNode.Count(c => !done.Contains(V(c, "Id"))));
                }
                return Bytes(bytes.ToArray());
            });
            HandleAllocation("QUOALG", (r, allocations) => Ok(string.Join(",", allocations.Where(a => r.Arg(4) == "0" || V(a, "Agent") == r.Arg(4))
                .Select(a => V(a, "Agent") + ":" + V(a, "Target") + ":" + V(a, "Observed")))));
            HandleAllocation("QUOALS", (r, allocations) =>
            {
                if (FindObject("Agent", r.Arg(4)) == null)
                    return NotFound;
                if (!int.TryParse(r.Arg(5), out int target) || target < 0)
                    return Fail(ResultCode.InvalidParameter);
                XElement allocation = allocations.FirstOrDefault(a => V(a, "Agent") == r.Arg(4));
                if (allocation == null)
                    Data.Element("Quota").Add(allocation = new XElement("Allocation", new XAttribute("Task", r.Arg(1)), new XAttribute("Token", r.Arg(2)),
                        new XAttribute("Mode", r.Arg(3)), new XAttribute("Agent", r.Arg(4)), new XAttribute("Observed", 0)));
                allocation.SetAttributeValue("Target", target);
                return Ok();
            });
        }
    }
}
