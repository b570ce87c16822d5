using System;
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// Conditions of a survey feedback search; a null condition is not applied.
    /// </summary>
    [DataContract]
    public class FindSurveyFeedbackConditions
    {
        [DataMember]
        public long? SurveyId { get; set; }

        [DataMember]
        public long? AgentId { get; set; }

        [DataMember]
        public DateTime? After { get; set; }

        [DataMember]
        public DateTime? Before { get; set; }
    }
}
