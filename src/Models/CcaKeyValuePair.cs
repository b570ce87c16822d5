/*
 * A generic key and value pair whose two members both go into the data contract.
 */
using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    [DataContract]
    public class CcaKeyValuePair<TKey, TValue>
    {
        [DataMember]
        public TKey Key { get; set; }

        [DataMember]
        public TValue Value { get; set; }
    }
}
