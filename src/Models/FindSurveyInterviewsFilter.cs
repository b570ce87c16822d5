using System;
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// Conditions of an interview search in one survey; a null condition is not applied.
    /// </summary>
    [DataContract]
    public class FindSurveyInterviewsFilter
    {
        [DataMember]
        public DateTime? After { get; set; }

        [DataMember]
        public DateTime? Before { get; set; }

        [DataMember]
        public bool? Completed { get; set; }
    }
}
