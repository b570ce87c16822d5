/*
 * Serves survey interview and feedback requests for the web service by checking a caller's token
 * and supervisor restriction, then sending a socket command to the server and turning its answer
 * into models. Interview searches finish out of band: FinishInterviewSearch takes the server's
 * SURFIR or FASINR answer and records it under its request id in one of the two result
 * dictionaries through FinishFind. Feedback screenshots and interview files are not returned as
 * bytes; they are stored in the file cache, and the caller gets a data token to fetch them.
 */
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;
using ContactCenter.SocketBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace CcaAPI
{
    public partial class Service
    {
        #region Survey interviews

        public enum FindInterviewsInAllSurveysField
        {
            InterviewId,
            ContactId,
            PhoneNumber
        }

        public enum FindInterviewsInAllSurveysOperator
        {
            Equal,
            Contains,
            StartsWith
        }

        /// <summary>
        /// Pending and finished interview searches by request id: owner token, state (StatisticNotUpToDate while pending) and result.
        /// </summary>
        private readonly Dictionary<long, Tuple<string, ResultCode, List<long>>> _findInterviewResults = new Dictionary<long, Tuple<string, ResultCode, List<long>>>();
        /// <summary>
        /// Counterpart of _findInterviewResults for searches across all surveys: FASINR answers are
        /// stored here, with the found interviews as deserialized SurveyInterviewData instead of
        /// bare ids.
        /// </summary>
        private readonly Dictionary<long, Tuple<string, ResultCode, IEnumerable<Helpers.SurveyInterviewData>>> _findInterviewsInAllSurveysResults = new Dictionary<long, Tuple<string, ResultCode, IEnumerable<Helpers.SurveyInterviewData>>>();

        /// <summary>
        /// Finishes a pending interview search with the server's asynchronous answer (SURFIR or FASINR: result code, request id, result).
        /// An answer that overtakes the registration of its request is applied once the entry exists.
        /// </summary>
        internal void FinishInterviewSearch(string[] answer)
        {
            // Answer layout: [0] command, [1] result code, [2] request id, [3] payload, read only
            // when the result is OK. A request id that is not a number makes long.Parse throw
            // before anything is recorded.
            long requestId = long.Parse(answer[2]);
            ResultCode result = ResultCodeEnum.Parse(answer[1]);
            Func<bool> apply;
            // Any command other than SURFIR takes this branch, so it is treated as a FASINR
            // answer.
            if (answer[0] == "SURFIR") {
                // Ids arrive comma separated and empty entries are dropped, so "5,,7" gives [5, 7]
                // and "" gives an empty list; a result other than OK records null.
                List<long> ids = result == ResultCode.OK ? answer[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList() : null;
                // The work is wrapped in a closure so the background retry below can repeat
                // exactly the same update with the values already parsed.
                apply = () => FinishFind(_findInterviewResults, requestId, result, ids);
            } else {
                IEnumerable<Helpers.SurveyInterviewData> interviews = result == ResultCode.OK ? CcaObjectSerializer.DeserializeObjects<Helpers.SurveyInterviewData>(answer[3], "Interviews") : null;
                apply = () => FinishFind(_findInterviewsInAllSurveysResults, requestId, result, interviews);
            }
            // The first attempt runs on the calling thread. While FinishFind reports false, a
            // background task tries again up to 100 times, waiting 50 ms after each miss, which is
            // about 5 seconds in all; after that the answer is dropped without any error.
            if (!apply()) {
                Task.Run(async () => {
                    for (int i = 0; i < 100 && !apply(); i++) {
                        await Task.Delay(50);
                    }
                });
            }
        }

        /// <summary>
        /// Checks the token and the supervisor's View right and the given rights on a survey.
        /// </summary>
        private ResultCode CheckSurveyRights(string token, long surveyId, params SupervisorRestriction.Option[] options)
        {
            // Checks run in a fixed order, and the first failure decides the code: an unknown
            // token gives InvalidToken, a missing restriction or a missing View right gives
            // AccessDenied, and a missing extra option gives NoRightToCommand.
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, surveyId)) {
                return ResultCode.WebServiceAccessDenied;
            }

            // With no options passed, Any over the empty array is false, so only the View right is
            // required.
            if (options.Any(option => !supRestriction.IsAllow(option, CcaObjectType.Survey, surveyId))) {
                return ResultCode.WebServiceAccessNoRightToCommand;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Returns the responses to the given questions (all when empty) of the given interviews (all when empty), filtered by
        /// interview date, starting at interview fromId, at most count interviews.
        /// </summary>
        public ResultCode GetSurveyQuestionData(string token, long surveyId, long[] questionIds, long[] interviewIds, DateTime? after, DateTime? before, long? fromId, int? count, ref Models.QuestionData[] data)
        {
            checkThread();
            ResultCode iRes = CheckSurveyRights(token, surveyId, SupervisorRestriction.Option.ViewInterviewData);
            if (iRes != ResultCode.OK) {
                return iRes;
            }

            // Optional filters that are null are sent as empty strings, and dates are sent in
            // round-trip "o" format. Empty id arrays go through JoinIds, which per the summary
            // means all questions or all interviews.
            SocketRequest req = new SocketRequest("SURQDT") {
                Args = new string[] { token, surveyId.ToString(), JoinIds(questionIds), JoinIds(interviewIds),
                    after.HasValue ? after.Value.ToString("o") : "", before.HasValue ? before.Value.ToString("o") : "",
                    fromId.HasValue ? fromId.Value.ToString() : "", count.HasValue ? count.Value.ToString() : "" },
                ParameterCount = new int[] { 3 },
                CommandType = CommandType.DatabaseOperation
            };
            iRes = SendRequest(req);
            if (iRes == ResultCode.OK) {
                // The question data is the third element of the answer. data is assigned only on
                // OK, so after a failure the caller's ref array keeps its previous value.
                data = CcaObjectSerializer.DeserializeObjects<Models.QuestionData>(req.Answer[2], "QuestionDataList").ToArray();
            }
            return iRes;
        }

        public ResultCode UpdateSurveyInterviewData(string token, long surveyId, long interviewId, IEnumerable<Models.QuestionResponseData> responses)
        {
            // Single-interview form of UpdateSurveyInterviewsData; null responses become a null
            // Responses list rather than an empty one.
            return UpdateSurveyInterviewsData(token, surveyId, new[] { new Models.InterviewQuestionResponseData() { InterviewId = interviewId, Responses = responses?.ToList() } });
        }

        /// <summary>
        /// Writes the given responses into the interviews; the server applies all or none.
        /// </summary>
        public ResultCode UpdateSurveyInterviewsData(string token, long surveyId, IEnumerable<Models.InterviewQuestionResponseData> interviewResponses)
        {
            checkThread();
            // Writing needs UpdateInterviews on top of View for this survey.
            ResultCode iRes = CheckSurveyRights(token, surveyId, SupervisorRestriction.Option.UpdateInterviews);
            if (iRes != ResultCode.OK) {
                return iRes;
            }

            // interviewResponses.ToList() throws ArgumentNullException on null input; that happens
            // after the rights check but before anything is sent.
            return SendRequest(new SocketRequest("SURUIS") {
                Args = new string[] { token, surveyId.ToString(), CcaObjectSerializer.SerializeObjects(interviewResponses.ToList(), "InterviewResponses") },
                ParameterCount = new int[] { 3 },
                CommandType = CommandType.DatabaseOperation
            });
        }

        public ResultCode SetCompletedStatusForInterviews(string token, long surveyId, int[] interviewIds, bool completed)
        {
            checkThread();
            ResultCode iRes = CheckSurveyRights(token, surveyId, SupervisorRestriction.Option.UpdateInterviews);
            if (iRes != ResultCode.OK) {
                return iRes;
            }

            // Interview ids are sent as one comma-joined argument and the flag as "1" or "0"; an
            // empty array sends an empty string.
            return SendRequest(new SocketRequest("SURCPL") {
                Args = new string[] { token, surveyId.ToString(), String.Join(",", interviewIds), completed ? "1" : "0" },
                ParameterCount = new int[] { 3 },
                CommandType = CommandType.DatabaseOperation
            });
        }

        #endregion

        #region Survey feedback

        /// <summary>
        /// Finds survey feedback by conditions, one page from firstResult on, keeping what the supervisor may view.
        /// </summary>
        public ResultCode FindSurveyFeedback(string token, long firstResult, long maxResults, Models.FindSurveyFeedbackConditions conditions, ref List<Models.SurveyFeedback> outLstResults)
        {
            // There is no survey id to check up front, so only the token and the presence of a
            // restriction are checked here; View rights are applied per result below.
            checkThread();
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null) {
                return ResultCode.AuthenticateFailed_InvalidToken;
            }

            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null) {
                return ResultCode.WebServiceAccessDenied;
            }

            string[] answer;
            // Null conditions are replaced by an empty conditions object, so the server always
            // receives a serialized condition.
            ResultCode iRes = SendCommand("SURFBK", out answer, token, firstResult.ToString(), maxResults.ToString(), CcaObjectSerializer.SerializeObject(conditions ?? new Models.FindSurveyFeedbackConditions()));
            if (iRes == ResultCode.OK) {
                // Feedback on surveys the supervisor may not view is removed after paging, so a
                // page can hold fewer than maxResults items even when more results exist further
                // on.
                outLstResults = CcaObjectSerializer.DeserializeObjects<Models.SurveyFeedback>(answer[2], "SurveyFeedbacks")
                    .Where(f => supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, f.SurveyId)).ToList();
            }
            return iRes;
        }

        /// <summary>
        /// Returns the data token of the screenshot attached to a feedback.
        /// </summary>
        public string FindSurveyFeedbackScreenshot(string token, long surveyId, long feedbackId)
        {
            return GetSurveyFeedbackFile("SURFBS", token, surveyId, feedbackId, String.Format("feedback_{0}_{1}_screenshot.png", surveyId, feedbackId));
        }

        /// <summary>
        /// Returns the data token of the interview data (XML) a feedback was sent from.
        /// </summary>
        public string FindSurveyFeedbackInterview(string token, long surveyId, long feedbackId)
        {
            return GetSurveyFeedbackFile("SURFBI", token, surveyId, feedbackId, String.Format("feedback_{0}_{1}_interview.xml", surveyId, feedbackId));
        }

        /// <summary>
        /// Shared by the screenshot and interview lookups; command selects the server request, and
        /// fileName names the cached file.
        /// </summary>
        private string GetSurveyFeedbackFile(string command, string token, long surveyId, long feedbackId, string fileName)
        {
            checkThread();
            // Passing no options requires only the View right on the survey.
            ResultCode iRes = CheckSurveyRights(token, surveyId);
            SocketRequest req = null;
            // req stays null when the rights check fails, but the throw below comes before req is
            // read.
            if (iRes == ResultCode.OK) {
                iRes = SendCommand(command, out req, token, surveyId.ToString(), feedbackId.ToString());
            }
            if (iRes != ResultCode.OK) {
                // The method returns a data token rather than a ResultCode, so any failure is
                // reported as a FaultException that carries the numeric code and its name.
                throw new FaultException<Models.Fault>(new Models.Fault(((int)iRes).ToString(), iRes.ToString(), ""), iRes.ToString());
            }
            // A reply without bytes is cached as an empty file, so the caller still receives a
            // valid token.
            byte[] data = req.Bytes ?? new byte[] { };
            // The token is made from the file name first, and the bytes are then uploaded under it
            // in one step with close set. Progress is recorded as the full data length, so the
            // cached file appears already complete.
            string dataToken = _FileCache.GetDataToken(fileName, true);
            _FileCache.UploadFileToCache(data, dataToken, "", 100, close: true);
            _FileCache.SetUploadFileToCacheProgressParameters(dataToken, "", iRes, data.Length);
            return dataToken;
        }

        #endregion
    }
}
