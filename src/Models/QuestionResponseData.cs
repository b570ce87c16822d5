using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// The response to one question of an interview as the survey stores it (several responses separated by ';').
    /// </summary>
    [DataContract]
    public class QuestionResponseData
    {
        [DataMember]
        public long QuestionId { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
