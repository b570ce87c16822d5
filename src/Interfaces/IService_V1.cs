/*
 * Defines the WCF service contract that clients call for sessions, file transfer, surveys, contact
 * lists, call and recording searches, jobs and administration. Most operations take a session
 * token first and return a ResultCode, passing data back through ref parameters. WCF serializes
 * ref parameters in both directions, so the caller's starting value also reaches the service. Long
 * searches are split into three calls: a start operation writes a request id through ref, a status
 * operation takes that id and reports a percentage, and a result operation takes the same id and
 * returns the items. Larger payloads travel as string data tokens rather than inline.
 */
using CcaAPI.Enums;
using CcaAPI.Helpers;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace CcaAPI.Interfaces
{
    /// <summary>
    /// WCF exposes only members marked OperationContract, and every member here carries it. The
    /// Namespace sets the XML namespace of every message, so a client built against a different
    /// namespace will not match these operations. Parameter names also become message element
    /// names. Renaming one, even without changing its type, changes the wire contract for existing
    /// clients.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost")]
    public interface IService_V1
    {
        /// <summary>
        /// FaultContract(typeof(Fault)) puts Fault in the operation's published description. Only
        /// clients of operations marked this way can catch a typed FaultException of Fault.
        /// Operations without the attribute, such as ResetService, declare no typed fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSocketStatus(ref SocketState status);
        /// <summary>
        /// Declared void but not one-way, so the caller still waits for the service's reply before
        /// continuing.
        /// </summary>
        [OperationContract]
        void ResetService();
        [OperationContract]
        string GetIPAddress();
        /// <summary>
        /// Returns nothing and declares no fault, so the caller cannot learn from the result
        /// whether the state change was applied.
        /// </summary>
        [OperationContract]
        void SetSessionState(string connectionId, bool connected);
        [OperationContract]
        Dictionary<string, string> GetLanguage(string langid);
        [OperationContract]
        CcaSocketConfiguration GetCcaConfiguration();
        [OperationContract]
        Helpers.ServiceConfiguration GetServiceConfiguration();
        [OperationContract]
        string GetServiceId();
        /// <summary>
        /// The qid passed here identifies the same request that GetCcaRequestProgress reports on.
        /// That operation writes an int progress through ref.
        /// </summary>
        [OperationContract]
        ResultCode GetCcaRequest(long qid, bool destroy, ref SocketRequest req);
        [OperationContract]
        ResultCode GetCcaRequestProgress(long qid, ref int progress);
        [OperationContract]
        ResultCode GetServerTime(ref string time);
        /// <summary>
        /// Takes no token, so it can be called before any login.
        /// </summary>
        [OperationContract]
        long GetUpdateId();

        #region Agent
        /// <summary>
        /// Identifies the agent by numeric id and writes only the session token back. UserLogIn
        /// below identifies by username and also writes the remaining session seconds and the agent
        /// object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode LogIn(long agentId, string password, string module, ref string token);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UserLogIn(string username, string password, string module, ref string token, ref long remainingSeconds, ref ContactCenter.Models.CcaObject.Agent agent);
        /// <summary>
        /// Takes an existing token and writes a newToken through ref, together with remaining
        /// seconds and the agent. Callers should keep using the new value.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode CreateSession(string token, bool allowKeepAlive, ref string newToken, ref long remainingSeconds, ref ContactCenter.Models.CcaObject.Agent agent);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRemainingSession(string token, ref long seconds);
        [OperationContract]
        ResultCode LogOut(string token);
        /// <summary>
        /// customTimeout comes after the ref output in GetTokenType below, so positional callers
        /// must keep that argument order.
        /// </summary>
        [OperationContract]
        ResultCode CheckToken(string token, int customTimeout);
        [OperationContract]
        ResultCode GetTokenType(string token, ref TokenType type, int customTimeout);
        #endregion

        #region Agent & Applications (incl. Telephony)
        /// <summary>
        /// Shares one token check for agents and applications, unlike the login operations above.
        /// </summary>
        [OperationContract]
        ResultCode KeepAlive(string token);
        #endregion

        #region Data Transfer (incl. File Upload and File Download)
        /// <summary>
        /// Needs no token, so a client can compare versions before authenticating and fetching the
        /// file through GetApplicationFile.
        /// </summary>
        [OperationContract]
        string GetApplicationFileVersion(AppFileType appFile);
        [OperationContract]
        string GetApplicationFile(string token, AppFileType appFile);
        /// <summary>
        /// The whole byte array travels in one message. It is therefore bounded by the binding's
        /// configured message size limits, and UploadFilePart exists for sending data in pieces.
        /// </summary>
        [OperationContract]
        string UploadFile(string apiToken, string fileName, byte[] file);
        /// <summary>
        /// The default value of dataToken is a C# call-site default. It applies only to callers
        /// compiling directly against this interface, not to WCF clients built from the published
        /// contract.
        /// </summary>
        [OperationContract]
        string UploadFilePart(string apiToken, byte[] file, string dataToken = "");
        [OperationContract]
        bool DownloadFile(string apiToken, string dataToken, ref byte[] bytes);
        /// <summary>
        /// nOffset and nLength default to -1 only for direct C# callers, as with UploadFilePart.
        /// Success is reported as a bool rather than a ResultCode.
        /// </summary>
        [OperationContract]
        bool DownloadFilePart(string apiToken, string dataToken, ref byte[] bytes, int nOffset = -1, int nLength = -1);
        [OperationContract]
        DataTokenInfo GetDataTokenInfo(string apiToken, string dataToken);
        #endregion

        #region Survey
        /// <summary>
        /// errorMsg is a ref string, so the service can return explanatory text alongside the
        /// ResultCode.
        /// </summary>
        [OperationContract]
        ResultCode SetSurveyOnline(string token, long surveyid, long webconnectionid, bool addSurvey, bool setOnline, ref string errorMsg);

        [OperationContract]
        ResultCode ReloadSurvey(string token, long surveyid, bool reloadLists, ref string errorMsg);

        /// <summary>
        /// Takes its content as a datatoken, so the data is uploaded first and only referenced
        /// here.
        /// </summary>
        [OperationContract]
        ResultCode UpdateTaskContent(string token, long surveyid, bool ignoreWarnings, string datatoken, ref string errorMsg);

        /// <summary>
        /// The caller supplies an RSA public key string together with the survey id, and the
        /// settings come back through ref.
        /// </summary>
        [OperationContract]
        ResultCode GetSurveyDatabaseSettings(string token, long surveyid, string rsapublickey, ref SurveyDatabaseSettings settings);

        /// <summary>
        /// First of a three-call sequence. The id written to findInterviewRequestId is what
        /// GetFindSurveyInterviewIdsStatus and GetFindSurveyInterviewIdsResult take.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode FindSurveyInterviewIds(string token, long surveyid, FindSurveyInterviewsFilter filter, ref long findInterviewRequestId);

        /// <summary>
        /// Progress comes back as a short percentage through ref.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindSurveyInterviewIdsStatus(string token, long findInterviewRequestId, ref short percentage);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindSurveyInterviewIdsResult(string token, long findInterviewRequestId, ref List<long> interviewIds);

        /// <summary>
        /// Writes a dataToken instead of returning the interview data inline. The format and
        /// anonymize arguments shape what that token refers to.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSurveyInterviewData(string token, long surveyId, long interviewId, SurveyInterviewDataFormat format,
            bool anonymize, ref string dataToken);

        /// <summary>
        /// Same start, status and result pattern as FindSurveyInterviewIds, searching across all
        /// surveys. The queryId written here is the id the next two operations take, though their
        /// parameters are named differently.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode FindInterviewsInAllSurveys(string token, Service.FindInterviewsInAllSurveysField fieldId,
            Service.FindInterviewsInAllSurveysOperator op, string value, ref long queryId);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindInterviewsInAllSurveysStatus(string token, long findInterviewsInAllSurveysRequestId, ref short percentage);

        /// <summary>
        /// Results come back as an IEnumerable of SurveyInterviewData through ref.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindInterviewsInAllSurveysResult(string token, long findFindInterviewsInAllSurveysId, ref IEnumerable<SurveyInterviewData> results);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode DeleteSurveyInterview(string token, long surveyId, long interviewId);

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
        /// Takes the question by ref, so the caller's question is sent and the service's version is
        /// written back into the same argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateSurveyQuestion(string token, long surveyId, long questionId, ref Question question);

        /// <summary>
        /// The DateTime, fromId and count filters are nullable, so each can be left unset
        /// independently. questionIds and interviewIds are arrays that narrow the data returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSurveyQuestionData(string token, long surveyId, long[] questionIds,
            long[] interviewIds, DateTime? after, DateTime? before, long? fromId, int? count,
            ref QuestionData[] data);

        /// <summary>
        /// Updates one interview. UpdateSurveyInterviewsData below takes responses for many
        /// interviews in a single call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateSurveyInterviewData(string token, long surveyId, long interviewId, IEnumerable<QuestionResponseData> responses);

        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateSurveyInterviewsData(string token, long surveyId, IEnumerable<InterviewQuestionResponseData> interviewResponses);

        /// <summary>
        /// completed applies the same status to every listed interview.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetCompletedStatusForInterviews(string token, long surveyId, int[] interviewIds, bool completed);
        #endregion

        #region Supervisor
        [OperationContract]
        ResultCode ListenIn(string token, long agentid, long location);
        /// <summary>
        /// host, port and pass are outputs written through ref. The iswebsocket flag is passed
        /// along with the request.
        /// </summary>
        [OperationContract]
        ResultCode SeeIn(string token, long agentid, bool iswebsocket, ref string host, ref int port, ref long pass);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SendMessage(string token, string message, int[] recipients);
        /// <summary>
        /// newToken goes in by ref and the service's version of the same token comes back through
        /// it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetAuthenticationToken(string token, ref AuthenticationToken newToken);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode DeleteAuthenticationToken(string token, string tokenToDelete);
        /// <summary>
        /// agentids and moduleids are arrays that filter the returned token list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetAuthenticationTokens(string token, long[] agentids, long[] moduleids, ref List<AuthenticationToken> objLst);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode RequestListChangeState(string token, long listid, bool start);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateListWithCurrentExternalData(string token, long listid, UpdateListWithCurrentExternalDataOptions options);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode UpdateListContactsWithCurrentExternalData(string token, long listid, long[] contactids, UpdateListContactsWithCurrentExternalDataOptions options);
        /// <summary>
        /// Starts a contact search whose id is written to findContactRequestId. That id is what
        /// GetFindListContactsStatus and GetFindListContactsResult take.
        /// minimumContactIdOnFirstList and maxResults bound the search.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode FindListsContactsByNestedCondition(string token, long[] listids, long minimumContactIdOnFirstList, long maxResults, ListContact.FindContactNestedCondition conditions, ref long findContactRequestId);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindListContactsStatus(string token, long findContactRequestId, ref short percentage);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindListContactsResult(string token, long findContactRequestId, ref List<ListContact> contacts);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetListContactsCallNow(string token, long listid, long[] contactids, bool callNow, long agentid);
        /// <summary>
        /// Applies one prio value to every listed contact. SetListContactsField and
        /// SetListContactsSpecialField below likewise write one value to all given contacts.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetListContactsPriority(string token, long listid, long[] contactids, double prio);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetListContactsField(string token, long listid, long[] contactids, string fieldName, string value);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetListContactsSpecialField(string token, long listid, long[] contactids, ListFieldRoleSetting fieldRole, string value);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetListContactAppointment(string token, long listid, long contactid, ref ListContact.AppointmentData appointment);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetListContactAppointment(string token, long listid, long contactid, ListContact.AppointmentData appointment);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode DeleteListContactManualAppointment(string token, long listid, long contactid);
        [OperationContract]
        ResultCode GetListDatabaseSettings(string token, long listid, string rsapublickey, ref ListDatabaseSettings settings);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRecordingProcessingStatus(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<RecordingProcessingStatus> outLstResults);
        /// <summary>
        /// Obsolete only raises compiler warnings for C# callers. The operation stays in the WCF
        /// contract and remains callable by any client.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        [Obsolete("FindCalls is deprecated, please use FindCallsByNestedCondition instead.")]
        ResultCode FindCalls(string token, long firstResult, long maxResults, List<FindCallCondition> lstCriteria, ref List<StatCall> outLstResults);
        /// <summary>
        /// Returns one page directly, selected by firstResult and maxResults.
        /// StartFindCallsByNestedCondition runs the same query through the start, status and result
        /// sequence.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode FindCallsByNestedCondition(string token, long firstResult, long maxResults, FindCallNestedCondition conditions, ref List<StatCall> outLstResults);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetCallDetails(string token, long callId, ref CallDetails callDetails);
        /// <summary>
        /// Writes findCallRequestId for GetFindCallsByNestedConditionStatus and
        /// GetFindCallsByNestedConditionResult.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode StartFindCallsByNestedCondition(string token, long firstResult, long maxResults, FindCallNestedCondition conditions, ref long findCallRequestId);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindCallsByNestedConditionStatus(string token, long findCallRequestId, ref short percentage);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetFindCallsByNestedConditionResult(string token, long findCallRequestId, ref List<StatCall> outLstResults);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRecordingDetails(string token, long callId, long recordingId, ref Recording recordingDetails);
        /// <summary>
        /// Each pair maps an int key to a deletion DateTime. ignoreErrors is passed to the service
        /// together with the whole list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetRecordingDeletionDates(string token, List<CcaKeyValuePair<int, DateTime>> lstFindArgs, bool ignoreErrors);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode FindSurveyFeedback(string token, long firstResult, long maxResults, FindSurveyFeedbackConditions conditions, ref List<SurveyFeedback> outLstResults);
        /// <summary>
        /// Returns a string rather than a ResultCode, like FindSurveyFeedbackInterview below, so it
        /// carries no status code.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        string FindSurveyFeedbackScreenshot(string token, long surveyId, long feedbackId);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        string FindSurveyFeedbackInterview(string token, long surveyId, long feedbackId);
        /// <summary>
        /// The annotation goes in by ref and the saved version comes back in the same argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SaveAnnotation(string token, ref Annotation AnnotationToSave);
        /// <summary>
        /// annotationSource is a list, and annotationSourcesShouldMatch is passed with it to
        /// control how those sources are applied.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetAnnotationsForCall(string token, long callId, FindAnnotationNestedCondition conditions, List<AnnotationSource> annotationSource, bool annotationSourcesShouldMatch, ref List<Annotation> outLstResults);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode DeleteAnnotation(string token, long id);
        /// <summary>
        /// A job is addressed by the pair of jobtype and joblinkid. StopJob takes the same pair.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode StartJob(string token, JobType jobtype, long joblinkid);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode StopJob(string token, JobType jobtype, long joblinkid);
        /// <summary>
        /// Fills two separate ref lists in one call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetSpeechKeywordGroupUsedBy(string token, long keywordGroupId, ref List<long> outLstSpeechJobIds, ref List<long> outLstSpeechJobKeywordGroupIds);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetJobInstances(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<JobInstance> outLstResults);
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRecordingProcessingJobLinkState(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<RecordingProcessingJobLinkState> outLstResults);
        /// <summary>
        /// Reads its input through a dataToken, so the statistics file is uploaded first.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode ImportStatistics(string token, string dataToken, bool CreateSimpleObjectsWhenNoMatchFound);
        #endregion

        #region ConnectionSubscriptions
        /// <summary>
        /// The connectionId and subscriptionId given here are the pair that
        /// UnsubscribeFromCallEventNotifications takes to end the subscription.
        /// </summary>
        [OperationContract]
        ResultCode SubscribeToCallEventNotifications(string token, string connectionId, string subscriptionId, long[] agentIds);
        [OperationContract]
        ResultCode UnsubscribeFromCallEventNotifications(string token, string connectionId, string subscriptionId);
        #endregion

        #region AdminMethods
        /// <summary>
        /// error is written through ref, so a failed test can return text alongside the ResultCode.
        /// </summary>
        [OperationContract]
        ResultCode TestDatabaseConnectionString(string token, string connectionString, ref string error);
        [OperationContract]
        ResultCode TestDatabaseConnectionConfiguration(string token, long databaseConnectionConfigurationId,
            bool reportsConnectionString, ref string error);
        #endregion

        #region SupervisorActions
        /// <summary>
        /// Each supervisor action operation takes a free-text comment alongside the survey and
        /// interview or question ids.
        /// </summary>
        [OperationContract]
        ResultCode AddSupervisorActionGetSurveyInterviewData(string token, long surveyId, long interviewId,
            string comment);
        [OperationContract]
        ResultCode AddSupervisorActionGetSurveyQuestionData(string token, long surveyId, long questionId,
            string comment);
        [OperationContract]
        ResultCode AddSupervisorActionUpdateSurveyInterviews(string token, long surveyId, long[] interviewIds,
            string comment);
        [OperationContract]
        ResultCode AddSupervisorActionDeleteSurveyInterviews(string token, long surveyId, long[] interviewIds,
            string comment);
        #endregion
    }
}
