using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// The responses to write into one interview.
    /// </summary>
    [DataContract]
    public class InterviewQuestionResponseData
    {
        [DataMember]
        public long InterviewId { get; set; }

        [DataMember]
        public List<QuestionResponseData> Responses { get; set; }
    }
}
