using System;
using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// A permanent authentication token of an agent for a module; ExpiresAt is UTC.
    /// </summary>
    [DataContract]
    public class AuthenticationToken
    {
        [DataMember]
        public string Token { get; set; }
        [DataMember]
        public long UserId { get; set; }
        [DataMember]
        public long ModuleId { get; set; }
        [DataMember]
        public DateTime ExpiresAt { get; set; }
    }
}
