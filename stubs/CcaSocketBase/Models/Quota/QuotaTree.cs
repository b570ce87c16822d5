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

        /// <summary>
        /// The node itself when it is a question node, else the nearest question node above it.
        /// </summary>
        public QuotaTreeNode QuestionNode()
        {
            QuotaTreeNode node = this;
            while (node != null && node.Type != QuotaNodeType.Question)
                node = node.Parent;
            return node;
        }

        public IEnumerable<QuotaTreeNode> Descendants()
        {
            return Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
        }
    }

    /// <summary>
    /// The survey of a task file and its quota tree. The root has token 0; &lt;Node Token Type QuestionId ResponseId Name
    /// Min Max Target Observed&gt; elements nest below &lt;Quota&gt;.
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
            {
                XElement e = new XElement("Node", new XAttribute("Token", child.Token), new XAttribute("Type", child.Type));
                if (child.Type == QuotaNodeType.Question)
                    e.Add(new XAttribute("QuestionId", child.QuestionId));
                if (child.Type == QuotaNodeType.Response)
                    e.Add(new XAttribute("ResponseId", child.ResponseId));
                if (child.Type == QuotaNodeType.Group)
                    e.Add(new XAttribute("Name", child.Name ?? ""));
                if (child.Type == QuotaNodeType.Range)
                    e.Add(new XAttribute("Min", child.Minimum), new XAttribute("Max", child.Maximum));
                if (child.Target.HasValue)
                    e.Add(new XAttribute("Target", child.Target.Value));
                e.Add(new XAttribute("Observed", child.Observed));
                element.Add(Write(child, e));
            }
            return element;
        }
    }
}
