/*
 * Declares the agent-side contracts: a version 1 plain contract with CATI and face operations, a
 * duplex variant that adds the ICcaAPICallback channel but no operations, and unversioned
 * contracts that inherit version 1.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;

namespace CcaAPI.Interfaces
{
    #region version 1.0

    [ServiceContract(Namespace = "http://localhost")]
    public interface IAgentService_V1
    {
        #region CATI
        [OperationContract]
        ResultCode CatiStartManualCall(string token, string number, string tag, ref long callId);
        [OperationContract]
        ResultCode CatiEndTask(string token, long callId, CallResult callResult, short callSubResult, Dictionary<string, string> fields);
        #endregion

        #region Face
        [OperationContract]
        ResultCode GetFaceSurveys(string token, out IEnumerable<ClientFaceSurveyTask> surveys);
        #endregion
    }

    /// <summary>
    /// Having a CallbackContract, this contract is served by the host over net.tcp rather than
    /// HTTP.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaAPICallback))]
    public interface IDuplexAgentService_V1 : IAgentService_V1
    {
    }

    #endregion

    [ServiceContract(Namespace = "http://localhost")]
    public interface IAgentService : IAgentService_V1
    {
    }

    /// <summary>
    /// Inherits both the duplex version 1 and the plain unversioned contract, so it carries the
    /// same operations with a callback channel.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaAPICallback))]
    public interface IDuplexAgentService : IDuplexAgentService_V1, IAgentService
    {
    }
}
