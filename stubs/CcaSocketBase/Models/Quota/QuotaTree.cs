// Stand-in for the maker's quota definition of a survey task: the <Quota> tree stored in the task file beside the survey.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AskiaCore;

namespace ContactCenter.Models.Quota
{
    public enum QuotaNodeType
    {
        Root,
        Question,
        Response,
        Group,
        Range
    }

    public class QuotaTreeNode
    {
        public int Token { get; set; }
        public QuotaNodeType Type { get; set; }
        public int QuestionId { get; set; }
        public int ResponseId { get; set; }
        public string Name { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public int? Target { get; set; }
        public int Observed { get; set; }
        public QuotaTreeNode Parent { get; internal set; }
        public List<QuotaTreeNode> Children { get; } = new List<QuotaTreeNode>();

        public QuotaTreeNode QuestionNode()
        {
            return Type == QuotaNodeType.Question ? this : Parent?.QuestionNode();
        }

        public IEnumerable<QuotaTreeNode> Descendants()
        {
            return Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
        }
    }

    /// <summary>
    /// The survey of a task file and its quota tree, &lt;Node&gt; elements below &lt;Quota&gt;; the root has token 0.
    /// </summary>
    public class QuotaTree
    {
        private int _nextToken = 1;

        public QuotaTree(byte[] taskFile)
        {
            XElement survey;
            using (MemoryStream stream = new MemoryStream(taskFile))
                survey = XDocument.Load(stream).Root;
            Survey = SurveyFactory.Load(survey);
            Root = new QuotaTreeNode { Type = QuotaNodeType.Root };
            if (survey.Element("Quota") != null)
                Read(survey.Element("Quota"), Root);
        }

        public ISurvey Survey { get; }
        public QuotaTreeNode Root { get; }

        public QuotaTreeNode Find(int token)
        {
            return token == 0 ? Root : Root.Descendants().FirstOrDefault(n => n.Token == token);
        }

        public QuotaTreeNode Add(QuotaTreeNode parent, QuotaNodeType type)
        {
            QuotaTreeNode node = new QuotaTreeNode { Token = _nextToken++, Type = type };
            Move(node, parent);
            return node;
        }

        public void Move(QuotaTreeNode node, QuotaTreeNode parent)
        {
            node.Parent?.Children.Remove(node);
            parent.Children.Add(node);
            node.Parent = parent;
        }

        public void Remove(QuotaTreeNode node)
        {
            node.Parent.Children.Remove(node);
            node.Parent = null;
        }

        public string ToXml()
        {
            return Write(Root, new XElement("Quota")).ToString();
        }

        private void Read(XElement element, QuotaTreeNode parent)
        {
            foreach (XElement child in element.Elements("Node"))
            {
                QuotaTreeNode node = new QuotaTreeNode
                {
                    Token = (int)child.Attribute("Token"),
                    Type = (QuotaNodeType)System.Enum.Parse(typeof(QuotaNodeType), (string)child.Attribute("Type")),
                    QuestionId = (int?)child.Attribute("QuestionId") ?? 0,
                    ResponseId = (int?)child.Attribute("ResponseId") ?? 0,
                    Name = (string)child.Attribute("Name"),
                    Minimum = (double?)child.Attribute("Min") ?? 0,
                    Maximum = (double?)child.Attribute("Max") ?? 0,
                    Target = (int?)child.Attribute("Target"),
                    Observed = (int?)child.Attribute("Observed") ?? 0
                };
                if (node.Token >= _nextToken)
                    _nextToken = node.Token + 1;
                Move(node, parent);
                Read(child, node);
            }
        }

        private static XElement Write(QuotaTreeNode node, XElement element)
        {
            foreach (QuotaTreeNode child in node.Children)
                element.Add(Write(child, new XElement("Node",
                    new XAttribute("Token", child.Token),
                    new XAttribute("Type", child.Type),
                    child.Type == QuotaNodeType.Question ? new XAttribute("QuestionId", child.QuestionId) : null,
                    child.Type == QuotaNodeType.Response ? new XAttribute("ResponseId", child.ResponseId) : null,
                    child.Type == QuotaNodeType.Group ? new XAttribute("Name", child.Name ?? "") : null,
                    child.Type == QuotaNodeType.Range ? new[] { new XAttribute("Min", child.Minimum), new XAttribute("Max", child.Maximum) } : null,
                    child.Target.HasValue ? new XAttribute("Target", child.Target.Value) : null,
                    new XAttribute("Observed", child.Observed))));
            return element;
        }
    }
}
