using System;
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// A remark an agent sent about a survey during an interview, optionally with a screenshot.
    /// </summary>
    [DataContract]
    public class SurveyFeedback
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long SurveyId { get; set; }

        [DataMember]
        public long InterviewId { get; set; }

        [DataMember]
        public long AgentId { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public bool HasScreenshot { get; set; }
    }
}
