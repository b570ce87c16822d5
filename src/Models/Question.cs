/*
 * Holds a survey question as a data contract and converts it both ways, with the engine's
 * IQuestion and with the Question XML element. The IQuestion constructor and FromXML both go
 * through CopyFrom. CopyFrom copies the scalars and builds new caption dictionaries and a new
 * response list, so later edits here do not reach the source question's collections. ToXML writes
 * the same fields back as attributes and as nested Caption and Response elements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using AskiaCore;

namespace CcaAPI.Models
{
    /// <summary>
    /// A survey question; ToXML and FromXML use the &lt;Question&gt; element of the task file.
    /// </summary>
    [DataContract]
    public class Question
    {
        /// <summary>
        /// Leaves Captions and Responses null; ToXML still works, because a null sequence adds no
        /// child elements.
        /// </summary>
        public Question()
        {
        }

        public Question(IQuestion question)
        {
            CopyFrom(question);
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int ParentId { get; set; }

        [DataMember]
        public string Shortcut { get; set; }

        [DataMember]
        public QuestionType? Type { get; set; }

        [DataMember]
        public bool AlwaysLinkExclusiveResponses { get; set; }

        [DataMember]
        public int RotationSeed { get; set; }

        [DataMember]
        public Dictionary<int, string> Captions { get; set; }

        [DataMember]
        public List<Response> Responses { get; set; }

        /// <summary>
        /// A null Type, Captions or Responses drops its attribute or elements, because XElement
        /// skips null content; a null Shortcut is written as an empty attribute.
        /// </summary>
        public string ToXML()
        {
            return new XElement("Question",
                new XAttribute("Id", Id),
                new XAttribute("ParentId", ParentId),
                new XAttribute("Shortcut", Shortcut ?? ""),
                new XAttribute("AlwaysLinkExclusiveResponses", AlwaysLinkExclusiveResponses),
                new XAttribute("RotationSeed", RotationSeed),
                Type.HasValue ? new XAttribute("Type", Type.Value) : null,
                Captions?.Select(c => new XElement("Caption", new XAttribute("Lang", c.Key), c.Value)),
                Responses?.Select(r => new XElement("Response", new XAttribute("Id", r.Id),
                    r.Captions?.Select(c => new XElement("Caption", new XAttribute("Lang", c.Key), c.Value))))).ToString();
        }

        public void FromXML(string xml)
        {
            // Replaces every field with what SurveyFactory.LoadQuestion parses from xml.
            CopyFrom(SurveyFactory.LoadQuestion(xml));
        }

        private void CopyFrom(IQuestion question)
        {
            Id = question.Id;
            ParentId = question.ParentId;
            Shortcut = question.Shortcut;
            Type = question.Type;
            AlwaysLinkExclusiveResponses = question.AlwaysLinkExclusiveResponses;
            RotationSeed = question.RotationSeed;
            Captions = new Dictionary<int, string>(question.Captions);
            // Each response keeps only its id and a copy of its captions.
            Responses = question.Responses.Select(r => new Response { Id = r.Id, Captions = new Dictionary<int, string>(r.Captions) }).ToList();
        }

        [DataContract]
        public class Response
        {
            [DataMember]
            public int Id { get; set; }

            [DataMember]
            public Dictionary<int, string> Captions { get; set; }
        }
    }
}
