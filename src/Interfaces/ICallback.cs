/*
 * Declares two WCF service contracts that push call events and object change or event
 * notifications, each tagged with connection and subscription ids. Every operation is one-way, so
 * the sender gets no reply.
 */
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using System;

namespace CcaAPI.Interfaces
{
    [System.ServiceModel.ServiceContract]
    public interface ICcaAPICallback
    {
        /// <summary>
        /// One-way means the caller returns once the message is sent and gets no result or fault
        /// back from the handler.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void NotifyCallEvent(string connId, string subId, long callId, long agentId, Enums.CallEvent evt, DateTime time, StatLiveCall callInfo);
    }

    [System.ServiceModel.ServiceContract]
    public interface ICcaObjectsCallback
    {
        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void NotifyObjectChanges(long updateId, string connectionId, string subscriptionId, string objectChanges);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void NotifyObjectEvent(string connectionId, string subscriptionId, CcaObjectType objectType, long objectId, string eventName, string eventData);
    }
}
