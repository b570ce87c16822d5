/*
 * Declares the WCF service contract through which clients work with the quotas of a task. They
 * read and edit a quota tree whose nodes are addressed by integer quota tokens, lock, save or
 * revert those edits, query availability and per-agent allocations, verify the quota setup, and
 * subscribe to update notifications. Every operation takes a string token first, and most also
 * take a long taskId. Results mostly come back as a ResultCode, with data carried in ref
 * parameters, which WCF sends in the request and also returns in the reply.
 */
using CcaAPI.Helpers;
using CcaAPI.Models;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using System.Collections.Generic;
using System.ServiceModel;

namespace CcaAPI.Interfaces
{
    /// <summary>
    /// The Namespace value becomes the XML namespace of this contract's messages, so clients must
    /// be built against the same value and changing it breaks existing clients.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaQuota_V1
    {
        /// <summary>
        /// Each FaultContract lets its operation send a typed SOAP fault carrying a
        /// CcaAPI.Models.Fault to the client.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetQuota(string token, long taskId, int langId, ref Quota quota);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetQuotaLocks(string token, ref QuotaLock[] locks);

        /// <summary>
        /// Unlike its neighbours this operation returns a long rather than a ResultCode.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        long GetQuotaLock(string token, long taskId);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode RevertQuota(string token, long taskId);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode SaveQuota(string token, long taskId);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode DoLock(string token, long taskId, bool doLock);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode SetQuotaValues(string token, long taskId, List<QuotaValues> changes);

        /// <summary>
        /// The caller's value of newQuotaToken is sent with the request and replaced by whatever
        /// the service writes back, so it should only be read after the call returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode AddRange(string token, long taskId, int parentQuotaToken, double min, double max, ref int newQuotaToken);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode AddGroup(string token, long taskId, int parentQuotaToken, string name, ref int newQuotaToken);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode MoveResponses(string token, long taskId, int quotaToken, List<int> responseTokens, int targetToken);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode AddQuestion(string token, long taskId, int parentQuotaToken, int questionId, ref int newQuotaToken);

        /// <summary>
        /// The batch form of AddQuestion takes a list of question ids under one parent and returns
        /// its new tokens through one ref list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode AddQuestions(string token, long taskId, int parentQuotaToken, List<int> questionIds, ref List<int> newQuotaTokens);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode RemoveQuotaNode(string token, long taskId, int quotaToken);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode RemoveQuotaNodes(string token, long taskId, IEnumerable<int> quotaTokens);


        /// <summary>
        /// Availability comes in two shapes: a raw byte array here, and in the next operation a
        /// dictionary keyed by int.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAvailabilityRaw(string token, long taskId, long listId, ContactMode cm, ref byte[] availability);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAvailability(string token, long taskId, long listId, ContactMode cm, ref Dictionary<int, QuotaAvailabilityDetails> availability);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAllocationForWeb(string token, long taskId, int quotaToken, ref Dictionary<int, QuotaAllocationObject> allocation);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAllocationForFace(string token, long taskId, int quotaToken, ref Dictionary<int, QuotaAllocationObject> allocation);

        /// <summary>
        /// The broker and agent variants take an agentId and exchange a single
        /// QuotaAllocationObject, not a dictionary. The Set variants pass the allocation by value,
        /// so nothing flows back through it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAllocationForWebForBroker(string token, long taskId, int quotaToken, int agentId, ref QuotaAllocationObject allocation);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode SetAllocationForWebForBroker(string token, long taskId, int quotaToken, int agentId, QuotaAllocationObject allocation);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode GetAllocationForFaceForAgent(string token, long taskId, int quotaToken, int agentId, ref QuotaAllocationObject allocation);

        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        ResultCode SetAllocationForFaceForAgent(string token, long taskId, int quotaToken, int agentId, QuotaAllocationObject allocation);

        /// <summary>
        /// Here the result is a bool rather than a ResultCode, with the issues found returned as
        /// lists keyed by int.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CcaAPI.Models.Fault))]
        bool QuotaVerify(string token, long taskId, ref Dictionary<int, List<QuotaIssue>> QuotaIssuesPerTokenFound);

        /// <summary>
        /// The two notification operations declare no FaultContract, so they cannot send a typed
        /// Fault to clients.
        /// </summary>
        [OperationContract]
        ResultCode SubscribeToQuotaUpdateNotifications(string token, string connectionId, string subscriptionId, long surveyId, int languageId);

        [OperationContract]
        ResultCode UnsubscribeFromQuotaUpdateNotifications(string token, string connectionId, string subscriptionId);

    }
}
