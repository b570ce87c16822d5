/*
 * Subscription records a session keeps: object subscriptions hold the ICcaObjectsCallback proxy,
 * object type and ids and add either property names or one event name, while the call-event
 * subscription holds the ICcaAPICallback proxy and agent ids.
 */
using CcaAPI.Interfaces;
using ContactCenter.Models.CcaObject.Enums;
using System.Collections.Generic;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// A notification subscription of a session, keyed by ConnectionId and Id; invalid once its channel failed.
    /// </summary>
    public abstract class Subscription
    {
        public string Id { get; set; }
        public string ConnectionId { get; set; }
        /// <summary>
        /// HasActiveSubscriptions counts only subscriptions with this flag set.
        /// </summary>
        public bool ConnectionValid { get; set; }
    }

    public abstract class ObjectSubscription : Subscription
    {
        public ICcaObjectsCallback ObjectsCallbackProxy { get; set; }
        public CcaObjectType ObjectType { get; set; }
        public List<long> Ids { get; set; }
    }

    public class ObjectUpdateSubscription : ObjectSubscription
    {
        public List<string> Properties { get; set; }
    }

    public class ObjectEventSubscription : ObjectSubscription
    {
        public string Event { get; set; }
    }

    public class CallEventSubscription : Subscription
    {
        public ICcaAPICallback CallbackProxy { get; set; }
        public List<long> AgentIds { get; set; }
    }
}
