using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AskiaCore;

namespace CcaAPI.Models
{
    /// <summary>
    /// A survey of a survey task as the engine reads it from the task file.
    /// </summary>
    [DataContract]
    public class Survey
    {
        public Survey(ISurvey survey)
        {
            Id = survey.Id;
            Name = survey.Name;
            DefaultLanguageId = survey.DefaultLanguageId;
            Questions = survey.Questions.Select(q => new Question(q)).ToList();
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int DefaultLanguageId { get; set; }

        [DataMember]
        public List<Question> Questions { get; set; }
    }
}
