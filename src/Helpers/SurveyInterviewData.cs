using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// An interview found by a search over all surveys.
    /// </summary>
    [DataContract]
    public class SurveyInterviewData
    {
        [DataMember]
        public long SurveyId { get; set; }

        [DataMember]
        public long InterviewId { get; set; }
    }
}
