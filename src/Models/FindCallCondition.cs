using ContactCenter.Models.Shared;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// Field names a property of StatCall.
    /// </summary>
    [DataContract]
    public class FindCallCondition : FindCondition
    {
    }

    /// <summary>
    /// Matches when all (Or: any) of the conditions and nested conditions match.
    /// </summary>
    [DataContract]
    public class FindCallNestedCondition
    {
        [DataMember]
        public bool Or { get; set; }

        [DataMember]
        public List<FindCallCondition> Conditions { get; set; }

        [DataMember]
        public List<FindCallNestedCondition> NestedConditions { get; set; }
    }

    /// <summary>
    /// Matches when all (Or: any) of the conditions and nested conditions match; fields name properties of Annotation.
    /// </summary>
    [DataContract]
    public class FindAnnotationNestedCondition
    {
        [DataMember]
        public bool Or { get; set; }

        [DataMember]
        public List<FindCondition> Conditions { get; set; }

        [DataMember]
        public List<FindAnnotationNestedCondition> NestedConditions { get; set; }
    }
}
