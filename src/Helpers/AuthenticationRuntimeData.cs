using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// A token known to the service, with the session data the server reported for it (TOKDET) and its subscriptions.
    /// </summary>
    public abstract class AuthenticationRuntimeData
    {
        public string Token { get; set; }
        public long AgentId { get; set; }
        public long ModuleId { get; set; }
        public long RestrictionId { get; set; }
        public DateTime FirstActivity { get; set; }
        public DateTime LastActivity { get; set; }
        public bool ToVerify { get; set; }

        [XmlIgnore]
        public List<Subscription> Subscriptions { get; } = new List<Subscription>();

        public virtual bool AuthenticationAllowed => true;

        public bool HasActiveSubscriptions
        {
            get
            {
                lock (Subscriptions)
                {
                    return Subscriptions.Any(s => s.ConnectionValid);
                }
            }
        }
    }

    public class AgentSession : AuthenticationRuntimeData
    {
        public bool Expired { get; set; }

        public override bool AuthenticationAllowed => !Expired;
    }

    /// <summary>
    /// A permanent authentication token; valid until ExpirationTime (UTC).
    /// </summary>
    public class AuthenticationTokenData : AuthenticationRuntimeData
    {
        public DateTime ExpirationTime { get; set; }

        public override bool AuthenticationAllowed => ExpirationTime > DateTime.UtcNow;
    }

    public class ExternalSession : AuthenticationRuntimeData
    {
    }
}
