// Stand-in for the maker's ContactCenter socket library: a condition of a server-side search.
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    public enum FindOperator
    {
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Contains
    }

    /// <summary>
    /// Compares the named field of a searched item with Value (as text, or as a number or a date when both read as one).
    /// </summary>
    [DataContract]
    public class FindCondition
    {
        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public FindOperator Operator { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
