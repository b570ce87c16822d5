/*
 * Declares the main service contracts. IService adds interview upload to IService_V1, the duplex
 * contracts bind ICcaAPICallback as their callback channel, and IDuplexService joins both.
 */
using System.ServiceModel;
using CcaAPI.Models;
using ContactCenter.Enums;

namespace CcaAPI.Interfaces
{
    /// <summary>
    /// Call events reach the subscribers of IService_V1.SubscribeToCallEventNotifications through
    /// this callback channel.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaAPICallback))]
    public interface IDuplexService_V1 : IService_V1
    {
    }

    [ServiceContract(Namespace = "http://localhost")]
    public interface IService : IService_V1
    {
        /// <summary>
        /// data holds the interview bytes for survey surveyId, encoded in the format that type
        /// names, Dat or Xml.
        /// </summary>
        [OperationContract]
        ResultCode AddOrUpdateInterview(string token, int surveyId, byte[] data, InterviewDataFormat type);
    }

    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaAPICallback))]
    public interface IDuplexService : IDuplexService_V1, IService
    {
    }
}
