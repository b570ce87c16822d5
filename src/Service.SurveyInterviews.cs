/*
 * Turns survey, interview and supervisor-action calls into SocketRequest commands, each a
 * six-letter code with string arguments, sends them through SendQuery and maps the ResultCode back
 * to the caller. Two searches run without blocking. FindSurveyInterviewIds and
 * FindInterviewsInAllSurveys each store the request id in their own shared dictionary with the
 * caller's token and StatisticNotUpToDate as the pending marker. Matching Status and Result
 * methods read that entry under a lock, and the Result method removes it once it is finished.
 * GetSurveyInterviewData hands back a file-cache data token at once and fills it from a background
 * task. The survey and question reads check the supervisor restriction, then load the survey
 * through GetQuotaFactory.
 */
using CcaAPI.Interfaces;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;
using ContactCenter.SocketBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Serialization;

namespace CcaAPI
{
    public partial class Service : IAgentService, IAgentService_V1, IDuplexAgentService, IDuplexAgentService_V1, 
                                   ICcaObjects, ICcaObjects_V1, IDuplexCcaObjects, IDuplexCcaObjects_V1, 
                                   ICcaQuota, ICcaQuota_V1, IDuplexCcaQuota, IDuplexCcaQuota_V1,
                                   ICcaReports, ICcaReports_V1, IDuplexCcaReports, IDuplexCcaReports_V1,
                                   IService, IService_V1, IDuplexService, IDuplexService_V1
    {
        #region InterfaceService

        /// <summary>
        /// Token, 'agentids' (comma saparated list of agent ids) and 'moduleids' (comma saparated list of module ids) determines a 
        /// unique combination of agents and modules. For all this combinations the server tries returns the corresponding authentication
        /// tokens (including other authentication credentials). The function returns a parseable error message on failure and a result
        /// list on success.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="agentids"></param>
        /// <param name="moduleids"></param>
        /// <param name="objLst"></param>
        /// <returns></returns>
        public ResultCode GetAuthenticationTokens(string token, long[] agentids, long[] moduleids, ref List<Helpers.AuthenticationToken> objLst)
        {
            checkThread();
            // Null id arrays become empty so the string.Join calls below produce an empty string;
            // the generic string.Join throws on a null sequence.
            if (agentids == null) agentids = new long[] { };
            if (moduleids == null) moduleids = new long[] { };

            // Ids travel as comma-joined text. For example, agentids {3, 7} and moduleids {} are
            // sent as "3,7" and "".
            SocketRequest req = new SocketRequest("LSTAUT") { Args = new string[] { token, string.Join(",", agentids), string.Join(",", moduleids) }, ParameterCount = new int[] { 3 } };
            ResultCode iRes = SendQuery(req);
            if (iRes == ResultCode.OK) {
                // Answer[2] holds the serialized token list, read with the element name
                // "AuthenticationTokens". On any code other than OK, objLst is left as the caller
                // passed it.
                objLst = CcaObjectSerializer.DeserializeObjects<Helpers.AuthenticationToken>(req.Answer[2], "AuthenticationTokens");
            }

            // The SendQuery code is returned unchanged, so a failure reaches the caller as the
            // back-end reported it.
            return iRes;
        }

        public ResultCode AddSupervisorActionGetSurveyInterviewData(string token, long surveyId, long interviewId, string comment)
        {
            try {
                // Sends token, survey id, interview id and comment as strings and returns the
                // query's code directly. Any exception, including one raised while building the
                // request, becomes a FaultException below.
                SocketRequest req = new SocketRequest("SVAGID") { Args = new string[] { token, surveyId.ToString(), interviewId.ToString(), comment } };
                return this.SendQuery(req);
            } catch (Exception e) {
                // The whole exception text, e.ToString(), is used both as the fault detail message
                // and as the fault reason.
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        public ResultCode AddSupervisorActionGetSurveyQuestionData(string token, long surveyId, long questionId, string comment)
        {
            try {
                // Same pattern as SVAGID, but the third argument is a question id instead of an
                // interview id.
                SocketRequest req = new SocketRequest("SVAQDT") { Args = new string[] { token, surveyId.ToString(), questionId.ToString(), comment } };
                return this.SendQuery(req);
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        public ResultCode AddSupervisorActionUpdateSurveyInterviews(string token, long surveyId, long[] interviewIds, string comment)
        {
            try {
                // Ids are comma-joined, e.g. {12, 15} gives "12,15", and an empty array sends "".
                // A null array throws inside Select, and the catch below turns that into a fault.
                string interviewIdsString = String.Join(",", interviewIds.Select(id => id.ToString()));
                SocketRequest req = new SocketRequest("SVAUPI") { Args = new string[] { token, surveyId.ToString(), interviewIdsString, comment } };
                return this.SendQuery(req);
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// Add the supervisor action delete survey interview and updates the interview crust flag of the specified interviews.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="surveyId"></param>
        /// <param name="interviewIds"></param>
        /// <param name="comment"></param>
        /// <returns></returns>
        public ResultCode AddSupervisorActionDeleteSurveyInterviews(string token, long surveyId, long[] interviewIds, string comment)
        {
            try {
                // Same id encoding as the update action: comma-joined text, with a null array
                // ending up as a fault.
                string interviewIdsString = String.Join(",", interviewIds.Select(id => id.ToString()));
                SocketRequest req = new SocketRequest("SVADEI") { Args = new string[] { token, surveyId.ToString(), interviewIdsString, comment } };
                return this.SendQuery(req);
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }
        #endregion

        #region ModuleService

        /// <summary>
        /// Put survey online and restart the webconnection for it.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="surveyid"></param>
        /// <param name="webconnectionid"></param>
        /// <param name="addSurvey"></param>
        /// <param name="setOnline"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public ResultCode SetSurveyOnline(string token, long surveyid, long webconnectionid, bool addSurvey, bool setOnline, ref string errorMsg)
        {
            checkThread();
            // Cleared first so the caller never sees a stale message when the answer carries none.
            errorMsg = "";
            try {
                // Booleans are encoded as "1"/"0". For example, addSurvey=true and setOnline=false
                // send "1","0" as the fourth and fifth arguments.
                SocketRequest req = new SocketRequest("SURWEB") { Args = new string[] { token, surveyid.ToString(), webconnectionid.ToString(), addSurvey ? "1" : "0", setOnline ? "1" : "0" }, ParameterCount = new int[] { 3 } };
                ResultCode iRes = SendQuery(req);
                // The message is read only when the answer has at least three elements; otherwise
                // errorMsg stays "". It is copied whatever the result code is.
                if (req.Answer != null && req.Answer.Length > 2)
                    errorMsg = req.Answer[2];
                return iRes;
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        public ResultCode ReloadSurvey(string token, long surveyid, bool isReloadLists, ref string errorMsg)
        {
            checkThread();
            errorMsg = "";
            try {
                // Same "1"/"0" encoding for isReloadLists, with the request marked WaitFor.
                SocketRequest req = new SocketRequest("RELSUR") { Args = new string[] { token, surveyid.ToString(), isReloadLists ? "1" : "0" }, ParameterCount = new int[] { 2 },WaitFor=true };
                ResultCode iRes = SendQuery(req);
                // Same guard as SetSurveyOnline: Answer[2] is copied only when present, regardless
                // of iRes.
                if (req.Answer != null && req.Answer.Length > 2)
                    errorMsg = req.Answer[2];
                return iRes;
            }
            catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }
        #endregion

        #region ICcaObjects

        /// <summary>
        /// Force survey designer to update survey content
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="surveyid">Id of updated survey</param>
        /// <param name="ignoreWarnings">Update regardless of warnings</param>
        /// <param name="datatoken">Token of previously uploaded data</param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public ResultCode UpdateTaskContent(string token, long surveyid, bool ignoreWarnings, string datatoken, ref string errorMsg)
        {
            checkThread();
            errorMsg = "";
            try {
                byte[] fileData = new byte[] { };
                string message = "";
                Int32 progress = 0;
                // Fetches the bytes uploaded earlier under datatoken; progress reports how far
                // that upload got.
                ResultCode iRes = _FileCache.DownloadFileFromCache(datatoken, ref fileData, ref message, ref progress);
                // The content must be both readable and fully uploaded. If the cache returns OK
                // but progress is, say, 60, the method returns ObjectUpdateOrDeleteFailed; any
                // cache error code is passed through as is.
                if (iRes != ResultCode.OK || progress != 100) {
                    errorMsg = "content not available";
                    return iRes == ResultCode.OK ? ResultCode.ObjectUpdateOrDeleteFailed : iRes;
                }

                //Calculate CRC32
                Crc32 crc32Calculator = new Crc32();
                // The CRC32 covers the whole file and is sent as a decimal string in the fourth
                // argument, next to the bytes.
                crc32Calculator.ComputeHash(fileData);
                uint iCrc32 = crc32Calculator.CrcValue;

                // Mode "0" is the first pass, the only one that carries the file data.
                SocketRequest req = new SocketRequest("SURUNC") { Args = new string[] { token, surveyid.ToString(), "0", iCrc32.ToString() }, ParameterCount = new int[] { 3 } };
                // Sent with a timeout of -1 and the file bytes attached as data.
                iRes = SendQuery(req, timeout: -1, data: fileData);
                if (iRes == ResultCode.OK) {
                    // A transport OK only means the command ran; the real outcome is parsed from
                    // Answer[1] and the message from Answer[2], so iRes can become any code here.
                    iRes = ResultCodeEnum.Parse(req.Answer[1]);
                    errorMsg = req.Answer[2];
                    // A metadata warning needs a second SURUNC pass without data. Mode "1" is sent
                    // when warnings are ignored; mode "2" is sent otherwise.
                    if (iRes == ResultCode.NoError_TaskMetadataWarning) {
                        if (ignoreWarnings) {
                            req = new SocketRequest("SURUNC") { Args = new string[] { token, surveyid.ToString(), "1", "0", "0" }, ParameterCount = new int[] { 3 } };
                            iRes = SendQuery(req);
                            // In the ignore branch, OK or a repeated warning counts as success,
                            // and every other code collapses to CommandError.
                            if (iRes == ResultCode.OK || iRes == ResultCode.NoError_TaskMetadataWarning) {
                                iRes = ResultCode.OK;
                            } else {
                                iRes = ResultCode.CommandError;
                            }
                        } else {
                            req = new SocketRequest("SURUNC") { Args = new string[] { token, surveyid.ToString(), "2", "0", "0" }, ParameterCount = new int[] { 3 } };
                            // The result of the mode "2" call is discarded. The caller always gets
                            // ErrorUpdatingSurtFileInSurveyCenter, with errorMsg still holding the
                            // warning text from the first pass.
                            SendQuery(req, timeout: -1);
                            iRes = ResultCode.ErrorUpdatingSurtFileInSurveyCenter;
                        }
                    }
                }
                // Without a warning, this is the code parsed from Answer[1], or the transport
                // error from the first send.
                return iRes;
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// Get the survey database settings decrypted.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="surveyid"></param>
        /// <param name="rsapublickey"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public ResultCode GetSurveyDatabaseSettings(string token, long surveyid, string rsapublickey, ref Models.SurveyDatabaseSettings settings)
        {
            checkThread();
            ResultCode iRes = ResultCode.ObjectRead_Failed;
            try {
                // The caller's RSA public key is passed through as the third argument.
                SocketRequest req = new SocketRequest("SURDBS") { Args = new string[] { token, surveyid.ToString(), rsapublickey }, ParameterCount = new int[] { 3 } };
                iRes = SendQuery(req);
                if (iRes != ResultCode.OK) {
                    return iRes;
                }
                // Settings are assigned only on OK, deserialized from Answer[2]; on failure the
                // ref value is left untouched.
                settings = CcaObjectSerializer.DeserializeObject<Models.SurveyDatabaseSettings>(req.Answer[2]);
                return iRes;
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// Find survey interview ids from search query. This function is running in unblocking mode.
        /// The status of the opertion can be retrieved using the GetFindSurveyInterviewIdsStatus function.
        /// This function return an OK if the search operation has been started.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="surveyid"></param>
        /// <param name="filter"></param>
        /// <param name="findInterviewRequestId"></param>
        /// <returns></returns>
        public ResultCode FindSurveyInterviewIds(string token, long surveyid, Models.FindSurveyInterviewsFilter filter, ref long findInterviewRequestId)
        {
            checkThread();
            ResultCode iRes = ResultCode.ObjectRead_Failed;
            try {
                // The filter object is serialized into a single string argument.
                string serializedData = CcaObjectSerializer.SerializeObject(filter);
                SocketRequest req = new SocketRequest("SURFIS") { Args = new string[] { token, surveyid.ToString(), serializedData }, ParameterCount = new int[] { 2 } };
                iRes = SendQuery(req);
                if (iRes != ResultCode.OK) {
                    return iRes;
                }

                // The request's own id becomes the handle the caller polls with.
                findInterviewRequestId = req.Id;
                lock (_findInterviewResults) {
                    // Registers the search as pending: the owning token, StatisticNotUpToDate and
                    // no ids yet. Assigning through the indexer replaces any existing entry with
                    // the same id.
                    _findInterviewResults[findInterviewRequestId] = new Tuple<string, ResultCode, List<long>>(token, ResultCode.StatisticNotUpToDate, null);
                }
                // OK here means the search was started, not that it finished.
                return ResultCode.OK;
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// Get status of find survey interview ids request.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="findInterviewRequestId"></param>
        /// <param name="percentage"></param>
        /// <returns></returns>
        public ResultCode GetFindSurveyInterviewIdsStatus(string token, long findInterviewRequestId, ref Int16 percentage)
        {
            // Every access to this dictionary locks on the dictionary itself, which serializes the
            // register, status and result paths.
            lock (_findInterviewResults) {
                if (!_findInterviewResults.ContainsKey(findInterviewRequestId)) {
                    // An unknown or already collected id reports 0 percent and ObjectNotFound.
                    percentage = 0;
                    return ResultCode.ObjectNotFound;
                }

                var res = _findInterviewResults[findInterviewRequestId];
                // Only the token that started the search may poll it. On a mismatch, percentage is
                // left untouched.
                if (res.Item1 != token) {
                    return ResultCode.WebServiceAccessDenied;
                }

                // Progress is all or nothing. A finished entry, whatever its code, reports 100; a
                // pending one leaves percentage as the caller passed it.
                if (res.Item2 != ResultCode.StatisticNotUpToDate) {
                    percentage = 100;
                }
                // OK is returned even if the search ended in error; that error only surfaces from
                // GetFindSurveyInterviewIdsResult.
                return ResultCode.OK;
            }
        }

        /// <summary>
        /// Finalize find interview id request and getting results.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="findInterviewRequestId"></param>
        /// <param name="interviewIds"></param>
        /// <returns></returns>
        public ResultCode GetFindSurveyInterviewIdsResult(string token, long findInterviewRequestId, ref List<long> interviewIds)
        {
            lock (_findInterviewResults) {
                if (!_findInterviewResults.ContainsKey(findInterviewRequestId)) {
                    return ResultCode.ObjectNotFound;
                }

                var res = _findInterviewResults[findInterviewRequestId];
                if (res.Item1 != token) {
                    return ResultCode.WebServiceAccessDenied;
                }

                // Ids are handed out only for a successful search, and a stored null list becomes
                // an empty one.
                if (res.Item2 == ResultCode.OK) {
                    interviewIds = res.Item3 != null ? res.Item3 : new List<long>();
                }

                // A finished entry is removed after being read, so a second call returns
                // ObjectNotFound. A pending entry stays and its StatisticNotUpToDate code is
                // returned.
                if (res.Item2 != ResultCode.StatisticNotUpToDate) {
                    _findInterviewResults.Remove(findInterviewRequestId);
                }

                // The stored code is the outcome: OK, pending, or the search's error.
                return res.Item2;
            }
        }

        /// <summary>
        /// Returns the interview data depending on the given format. This function is unblocking. GetSurveyInterviewDataStatus
        /// can be used to get the status information of this operation.
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="surveyId">Survey id</param>
        /// <param name="interviewId">Interview id</param>
        /// <param name="format">Interview data result format</param>
        /// <param name="anonymize">Anonymize respondent related information</param>
        /// <param name="dataToken">Data token containing the interview data</param>
        /// <returns>Result code</returns>
        public ResultCode GetSurveyInterviewData(string token, long surveyId, long interviewId, Models.SurveyInterviewDataFormat format, bool anonymize, ref string dataToken)
        {
            // Unlike most methods here, this one has no try/catch, so an exception in the checks
            // reaches the caller unconverted.
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            // Checks run in order. A missing restriction or no View right gives
            // WebServiceAccessDenied. Lacking ViewInterviewData gives
            // WebServiceAccessNoRightToCommand. Anonymized output also needs
            // ViewAnonymizedInterviewData.
            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null) {
                return ResultCode.WebServiceAccessDenied;
            }

            if (!supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            if (!supRestriction.IsAllow(SupervisorRestriction.Option.ViewInterviewData, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessNoRightToCommand;
            }

            if (anonymize) {
                if (!supRestriction.IsAllow(SupervisorRestriction.Option.ViewAnonymizedInterviewData, CcaObjectType.Survey, surveyId)) {
                    return ResultCode.WebServiceAccessNoRightToCommand;
                }
            }

            // Construct file name of the result
            string fileName = String.Format("intvw_{0}_{1}", surveyId, interviewId);
            // For example, survey 5, interview 42, anonymized, XmlFile gives
            // "intvw_5_42_anonymized.xml". A format other than DatFile or XmlFile gets no
            // extension.
            if (anonymize) fileName += "_anonymized";
            switch (format) {
                case Models.SurveyInterviewDataFormat.DatFile: fileName += ".dat"; break;
                case Models.SurveyInterviewDataFormat.XmlFile: fileName += ".xml"; break;
            }

            // Get data token of the decoded interview data. The data will be transfered in background.
            dataToken = _FileCache.GetDataToken(fileName, true);
            // A ref parameter cannot be captured in a lambda, so the token is copied into a local
            // for the background task.
            string strDataToken = dataToken;

            // Fire and forget
            System.Threading.Tasks.Task.Factory.StartNew(() => {
                // The format enum is sent as its unsigned integer value, and the request is
                // flagged as a database operation.
                SocketRequest req = new SocketRequest("SURINT") {
                    Args = new string[] { token, surveyId.ToString(), interviewId.ToString(), ((UInt32)format).ToString(), anonymize ? "1" : "0" },
                    CommandType = CommandType.DatabaseOperation
                };
                ResultCode iRes = SendQuery(req);
                // On success, the reply bytes are stored under the token at 100 percent, the code
                // and byte length are recorded, and the cached object is closed. On failure, only
                // the failing code is recorded, with a length of 0.
                if (iRes == ResultCode.OK) {
                    _FileCache.UploadFileToCache(req.Bytes, strDataToken, "", 100);
                    _FileCache.SetUploadFileToCacheProgressParameters(strDataToken, "", iRes, req.Bytes.Length);
                    _FileCache.CloseCachedObject(strDataToken);
                } else {
                    _FileCache.SetUploadFileToCacheProgressParameters(strDataToken, "", iRes, 0);
                }
            });

            // StatisticNotUpToDate, not OK, tells the caller the data is still being produced and
            // must be fetched later through dataToken.
            return ResultCode.StatisticNotUpToDate;
        }

        /// <summary>
        /// Starts the search operation on all surveys based on the given FieldId and value.
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="fieldId">FieldId to search</param>
        /// <param name="op">Search operator</param>
        /// <param name="value">Value corresponding to the operator to search</param>
        /// <param name="queryId">Out parameter of the registered qurey id</param>
        /// <returns></returns>
        public ResultCode FindInterviewsInAllSurveys(string token, FindInterviewsInAllSurveysField fieldId, FindInterviewsInAllSurveysOperator op, String value, ref long queryId)
        {
            // Only the token is checked here; no supervisor restriction is consulted, unlike the
            // single-survey methods.
            Helpers.AuthenticationRuntimeData runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            try {
                // The field and operator enums are sent as integers, and the search value is sent
                // as given.
                SocketRequest req = new SocketRequest("FASINS") {
                    Args = new string[] {token, ((int)fieldId).ToString(), ((int)op).ToString(), value
                    },
                    ParameterCount = new int[] { 2 }
                };

                // Send query and get result
                ResultCode resultCode = SendQuery(req);
                if (resultCode != ResultCode.OK) {
                    return resultCode;
                }

                // Registers the query as pending in a separate dictionary, mirroring
                // FindSurveyInterviewIds.
                lock (_findInterviewsInAllSurveysResults) {
                    _findInterviewsInAllSurveysResults[req.Id] = new Tuple<string, ResultCode, IEnumerable<Helpers.SurveyInterviewData>>(
                            token, ResultCode.StatisticNotUpToDate, null
                        );
                }
                // queryId is assigned only after a successful send; on error it keeps the caller's
                // value.
                queryId = req.Id;
                return resultCode;

            } catch (Exception e) {
                // Exceptions are logged and reported as ObjectRead_Failed rather than thrown as a
                // fault.
                Service.log.Error(e);
                return ResultCode.ObjectRead_Failed;
            }
        }

        /// <summary>
        /// Get status of find interview ids request.
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="findInterviewsInAllSurveysRequestId">Request id of the query</param>
        /// <param name="percentage">Percentage of the query's progress</param>
        /// <returns>Result code indicating the status</returns>
        public ResultCode GetFindInterviewsInAllSurveysStatus(string token, long findInterviewsInAllSurveysRequestId, ref Int16 percentage)
        {
            // Same polling rules as GetFindSurveyInterviewIdsStatus, applied to the all-surveys
            // dictionary.
            lock (_findInterviewsInAllSurveysResults) {
                if (!_findInterviewsInAllSurveysResults.ContainsKey(findInterviewsInAllSurveysRequestId)) {
                    percentage = 0;
                    return ResultCode.ObjectNotFound;
                }

                var res = _findInterviewsInAllSurveysResults[findInterviewsInAllSurveysRequestId];
                if (res.Item1 != token) {
                    return ResultCode.WebServiceAccessDenied;
                }

                // A pending entry leaves percentage unchanged; any finished code reports 100.
                if (res.Item2 != ResultCode.StatisticNotUpToDate) {
                    percentage = 100;
                }
                return ResultCode.OK;
            }
        }

        /// <summary>
        /// Finalize find interview id request and getting results
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="findFindInterviewsInAllSurveysId">Request id of the query</param>
        /// <param name="results">List of results</param>
        /// <returns>Result code indicating the status</returns>
        public ResultCode GetFindInterviewsInAllSurveysResult(string token, long findFindInterviewsInAllSurveysId, ref IEnumerable<Helpers.SurveyInterviewData> results)
        {
            lock (_findInterviewsInAllSurveysResults) {
                if (!_findInterviewsInAllSurveysResults.ContainsKey(findFindInterviewsInAllSurveysId)) {
                    return ResultCode.ObjectNotFound;
                }

                var res = _findInterviewsInAllSurveysResults[findFindInterviewsInAllSurveysId];
                if (res.Item1 != token) {
                    return ResultCode.WebServiceAccessDenied;
                }

                // Results are set only for OK, and a null stored sequence becomes an empty list.
                if (res.Item2 == ResultCode.OK) {
                    results = res.Item3 != null ? res.Item3 : new List<Helpers.SurveyInterviewData>();
                }

                // A finished entry is removed on this read, so results can be collected once only.
                if (res.Item2 != ResultCode.StatisticNotUpToDate) {
                    _findInterviewsInAllSurveysResults.Remove(findFindInterviewsInAllSurveysId);
                }

                return res.Item2;
            }
        }

        /// <summary>
        /// Delete given interview of the given survey id.
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="surveyId">The survey Id</param>
        /// <param name="interviewId">The interview id</param>
        /// <returns>Result code indcating the status</returns>
        public ResultCode DeleteSurveyInterview(string token, long surveyId, long interviewId)
        {
            // Token validation, like the restriction checks below, happens outside the try, so its
            // exceptions are not logged here.
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);

            // The View right is required first and gives WebServiceAccessDenied; having View
            // without DeleteInterviews gives WebServiceAccessNoRightToCommand.
            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.DeleteInterviews, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessNoRightToCommand;
            }

            try {
                SocketRequest req = new SocketRequest("DELINT") {
                    Args = new string[] { token, surveyId.ToString(), interviewId.ToString() },
                    ParameterCount = new int[] { 2 }
                };

                // Send query and get result
                return SendQuery(req);
            } catch (Exception e) {
                // Send failures and exceptions are logged and reported as ObjectRead_Failed, the
                // same code used by the read paths.
                Service.log.Error(e);
                return ResultCode.ObjectRead_Failed;
            }
        }

        #endregion

        #region ICcaQuota

        public ResultCode GetSurvey(string token, long surveyId, ref Models.Survey survey)
        {
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);

            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            Helpers.QuotaObject quotaFactory;
            // Loads the survey through the quota factory; any code other than OK is returned as is
            // and survey stays unassigned.
            ResultCode resultCode = GetQuotaFactory(token, surveyId, out quotaFactory, QuotaEditType.none, 0, true);
            if (resultCode != ResultCode.OK) {
                return resultCode;
            }

            // Wraps the loaded survey in the API model.
            survey = new Models.Survey(quotaFactory.Quota.Survey);
            return ResultCode.OK;
        }

        /// <summary>
        /// Get all survey questions of the given survey
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="surveyId">Id of target survey</param>
        /// <param name="questions">Return type</param>
        /// <returns>Result code</returns>
        public ResultCode GetSurveyQuestions(string token, long surveyId, ref IEnumerable<Models.Question> questions)
        {
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);

            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            Helpers.QuotaObject quotaFactory;
            ResultCode resultCode = GetQuotaFactory(token, surveyId, out quotaFactory, QuotaEditType.none, 0, true);
            if (resultCode != ResultCode.OK) {
                return resultCode;
            }
            // Select is deferred: the Question models are built only when the caller enumerates,
            // and again on each enumeration.
            questions = quotaFactory.Quota.Survey.Questions.Select(q => new CcaAPI.Models.Question(q));
            return ResultCode.OK;
        }

        public ResultCode GetSurveyQuestion(string token, long surveyId, long questionId, ref Models.Question question)
        {
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);

            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            Helpers.QuotaObject quotaFactory;
            ResultCode resultCode = GetQuotaFactory(token, surveyId, out quotaFactory, QuotaEditType.none, 0, true);
            if (resultCode != ResultCode.OK) {
                return resultCode;
            }
            // The first question with a matching id is used; no match gives QuestionNotFound.
            var q = quotaFactory.Quota.Survey.Questions.FirstOrDefault(_q => _q.Id == questionId);
            if (q == null) {
                return ResultCode.QuestionNotFound;
            }
            question = new Models.Question(q);
            return ResultCode.OK;
        }

        public ResultCode UpdateSurveyQuestion(string token, long surveyId, long questionId, ref Models.Question question)
        {
            checkThread();
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);

            // After this check supRestriction is known to be non-null, so the UpdateTask check
            // below can use it directly.
            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            if (!supRestriction.IsAllow(SupervisorRestriction.Option.UpdateTask, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessNoRightToCommand;
            }

            // try to get type from existing question
            if (!question.Type.HasValue) {
                // A question sent without a Type takes the stored question's type.
                // GetSurveyQuestion repeats the auth checks, and any failure from it, such as
                // QuestionNotFound, is returned.
                Models.Question q = null;
                var res = this.GetSurveyQuestion(token, surveyId, questionId, ref q);
                if (res != ResultCode.OK) {
                    return res;
                }
                question.Type = q.Type;
            }

            try {
                // The id argument overrides any id in the body; it is cast to int, so it must fit
                // in an int.
                question.Id = (int)questionId;
                SocketRequest req = new SocketRequest("UPDQON") {
                    Args = new string[] { token, surveyId.ToString(), question.ToXML() },
                    ParameterCount = new int[] { 3 }
                };

                // Send query and get result
                ResultCode resultCode = SendQuery(req);
                // After a successful update, the survey is reloaded to copy ParentId and
                // AlwaysLinkExclusiveResponses from the stored question. The XML in Answer[2] is
                // then applied through FromXML. A failed reload is ignored and OK is still
                // returned.
                if (resultCode == ResultCode.OK) {
                    Helpers.QuotaObject quotaFactory;
                    resultCode = GetQuotaFactory(token, surveyId, out quotaFactory, QuotaEditType.none, 0, true);
                    if (resultCode == ResultCode.OK) {
                        // SingleOrDefault throws if two questions share the id; the catch below
                        // turns that into a fault.
                        var q = quotaFactory.Quota.Survey.Questions.SingleOrDefault(qid => qid.Id == questionId);
                        if (q != null) {
                            question.ParentId = q.ParentId;
                            question.AlwaysLinkExclusiveResponses = q.AlwaysLinkExclusiveResponses;
                        }
                    }
                    question.FromXML(req.Answer[2]);
                    return ResultCode.OK;
                }
                // A failed UPDQON send returns its code, leaving question holding the values
                // filled in above.
                return resultCode;
            } catch (Exception e) {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }
        #endregion
    }
}
