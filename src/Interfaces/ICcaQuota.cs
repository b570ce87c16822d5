/*
 * Declares the quota service contracts. ICcaQuota adds survey and question operations to
 * ICcaQuota_V1. The duplex contracts bind ICcaObjectsCallback as their callback channel, and
 * IDuplexCcaQuota joins both.
 */
using System.Collections.Generic;
using System.ServiceModel;
using CcaAPI.Models;
using ContactCenter.Enums;

namespace CcaAPI.Interfaces
{
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaQuota_V1 : ICcaQuota_V1
    {
    }

    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaQuota : ICcaQuota_V1
    {
        /// <summary>
        /// Each operation here reports its outcome as a ResultCode and passes its data through the
        /// ref argument; an error can also arrive as a typed fault carrying Fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSurvey(string token, long surveyId, ref Survey survey);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSurveyQuestions(string token, long surveyId, ref IEnumerable<Question> questions);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSurveyQuestion(string token, long surveyId, long questionId, ref Question question);

        /// <summary>
        /// The question goes by ref in both directions, so the reply can carry it back as the
        /// service left it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateSurveyQuestion(string token, long surveyId, long questionId, ref Question question);
    }

    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaQuota : IDuplexCcaQuota_V1, ICcaQuota
    {
    }
}
