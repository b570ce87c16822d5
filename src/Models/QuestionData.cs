using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// The response of one interview to one question.
    /// </summary>
    [DataContract]
    public class QuestionData : QuestionResponseData
    {
        [DataMember]
        public long InterviewId { get; set; }
    }
}
