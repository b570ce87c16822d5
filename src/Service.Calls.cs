using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace CcaAPI
{
    public partial class Service
    {
        #region Calls

        private readonly Dictionary<long, Tuple<string, ResultCode, List<StatCall>>> _findCallsResults = new Dictionary<long, Tuple<string, ResultCode, List<StatCall>>>();

        [Obsolete("FindCalls is deprecated, please use FindCallsByNestedCondition instead.")]
        public ResultCode FindCalls(string token, long firstResult, long maxResults, List<FindCallCondition> lstCriteria, ref List<StatCall> outLstResults)
        {
            return FindCallsByNestedCondition(token, firstResult, maxResults, new FindCallNestedCondition { Conditions = lstCriteria }, ref outLstResults);
        }

        /// <summary>
        /// The matching calls from the firstResult-th (0 the first) on, at most maxResults.
        /// </summary>
        public ResultCode FindCallsByNestedCondition(string token, long firstResult, long maxResults, FindCallNestedCondition conditions, ref List<StatCall> outLstResults)
        {
            string[] answer;
            ResultCode res = SendCommand("CALFND", out answer, token, firstResult.ToString(), maxResults.ToString(), CcaObjectSerializer.SerializeObject(conditions ?? new FindCallNestedCondition()));
            if (res == ResultCode.OK)
                outLstResults = CcaObjectSerializer.DeserializeObjects<StatCall>(answer[2], "Calls");
            return res;
        }

        /// <summary>
        /// FindCallsByNestedCondition without waiting: GetFindCallsByNestedConditionStatus and ...Result follow it by findCallRequestId.
        /// </summary>
        public ResultCode StartFindCallsByNestedCondition(string token, long firstResult, long maxResults, FindCallNestedCondition conditions, ref long findCallRequestId)
        {
            return StartFind(_findCallsResults, "Calls", ref findCallRequestId, "CALFNS", token, firstResult.ToString(), maxResults.ToString(),
                CcaObjectSerializer.SerializeObject(conditions ?? new FindCallNestedCondition()));
        }

        public ResultCode GetFindCallsByNestedConditionStatus(string token, long findCallRequestId, ref short percentage)
        {
            return GetFindStatus(_findCallsResults, token, findCallRequestId, ref percentage);
        }

        public ResultCode GetFindCallsByNestedConditionResult(string token, long findCallRequestId, ref List<StatCall> outLstResults)
        {
            return TakeFindResult(_findCallsResults, token, findCallRequestId, ref outLstResults);
        }

        public ResultCode GetCallDetails(string token, long callId, ref CallDetails callDetails)
        {
            string[] answer;
            ResultCode res = SendCommand("CALDET", out answer, token, callId.ToString());
            if (res == ResultCode.OK)
                callDetails = CcaObjectSerializer.DeserializeObject<CallDetails>(answer[2]);
            return res;
        }

        #endregion Calls

        #region Recordings

        public ResultCode GetRecordingDetails(string token, long callId, long recordingId, ref Recording recordingDetails)
        {
            string[] answer;
            ResultCode res = SendCommand("RECDET", out answer, token, callId.ToString(), recordingId.ToString());
            if (res == ResultCode.OK)
                recordingDetails = CcaObjectSerializer.DeserializeObject<Recording>(answer[2]);
            return res;
        }

        /// <summary>
        /// Sets the date on which each recording (Key: recording id) is deleted; with ignoreErrors an unknown recording does not stop the others.
        /// </summary>
        public ResultCode SetRecordingDeletionDates(string token, List<CcaKeyValuePair<int, DateTime>> lstFindArgs, bool ignoreErrors)
        {
            return SendCommand("RECDDT", token, CcaObjectSerializer.SerializeObjects(lstFindArgs ?? new List<CcaKeyValuePair<int, DateTime>>(), "DeletionDates"), ignoreErrors ? "1" : "0");
        }

        /// <summary>
        /// Processing states of the recordings that the find arguments (CallId, RecordingId, JobLinkId, Status, After, Before) select.
        /// </summary>
        public ResultCode GetRecordingProcessingStatus(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<RecordingProcessingStatus> outLstResults)
        {
            string[] answer;
            ResultCode res = SendCommand("RECPST", out answer, token, FindArgs(lstFindArgs));
            if (res == ResultCode.OK)
                outLstResults = CcaObjectSerializer.DeserializeObjects<RecordingProcessingStatus>(answer[2], "Statuses");
            return res;
        }

        private static string FindArgs(List<CcaKeyValuePair<string, string>> lstFindArgs)
        {
            return CcaObjectSerializer.SerializeObjects(lstFindArgs ?? new List<CcaKeyValuePair<string, string>>(), "FindArgs");
        }

        /// <summary>
        /// A recording whose ANOREC answer was Pending is ready (ANORDY: result code, file path, request type): its file goes into the cache.
        /// </summary>
        private void OnRecordingProcessed(SocketRequest msg)
        {
            HandleProcessedRecordingFile(msg.Answer[2], (RecordingRequestType)int.Parse(msg.Answer[3]), ResultCodeEnum.Parse(msg.Answer[1]), true);
        }

        #endregion Recordings

        #region Annotations

        /// <summary>
        /// Creates (Id 0) or updates an annotation; AnnotationToSave receives its id.
        /// </summary>
        public ResultCode SaveAnnotation(string token, ref Annotation AnnotationToSave)
        {
            if (AnnotationToSave == null)
                return ResultCode.InvalidParameter;
            string[] answer;
            ResultCode res = SendCommand("ANNSAV", out answer, token, CcaObjectSerializer.SerializeObject(AnnotationToSave));
            if (res == ResultCode.OK)
                AnnotationToSave.Id = long.Parse(answer[2]);
            return res;
        }

        /// <summary>
        /// The call's annotations that match the conditions and come from one of the sources (all when empty); with
        /// annotationSourcesShouldMatch the call must hold annotations of every given source.
        /// </summary>
        public ResultCode GetAnnotationsForCall(string token, long callId, FindAnnotationNestedCondition conditions, List<AnnotationSource> annotationSource, bool annotationSourcesShouldMatch, ref List<Annotation> outLstResults)
        {
            string[] answer;
            ResultCode res = SendCommand("ANNGET", out answer, token, callId.ToString(), CcaObjectSerializer.SerializeObject(conditions ?? new FindAnnotationNestedCondition()),
                JoinIds(annotationSource?.Select(s => (int)s)), annotationSourcesShouldMatch ? "1" : "0");
            if (res == ResultCode.OK)
                outLstResults = CcaObjectSerializer.DeserializeObjects<Annotation>(answer[2], "Annotations");
            return res;
        }

        public ResultCode DeleteAnnotation(string token, long id)
        {
            return SendCommand("ANNDEL", token, id.ToString());
        }

        #endregion Annotations

        #region Supervisor

        /// <summary>
        /// Puts the agent's call through to the phone at location.
        /// </summary>
        public ResultCode ListenIn(string token, long agentid, long location)
        {
            return SendCommand("LISTIN", token, agentid.ToString(), location.ToString());
        }

        /// <summary>
        /// Opens a view of the agent's screen; host, port and pass say where and how to connect to it.
        /// </summary>
        public ResultCode SeeIn(string token, long agentid, bool iswebsocket, ref string host, ref int port, ref long pass)
        {
            string[] answer;
            ResultCode res = SendCommand("SEEINA", out answer, token, agentid.ToString(), iswebsocket ? "1" : "0");
            if (res == ResultCode.OK)
            {
                host = answer[2];
                port = int.Parse(answer[3]);
                pass = long.Parse(answer[4]);
            }
            return res;
        }

        public ResultCode SendMessage(string token, string message, int[] recipients)
        {
            return SendCommand("SNDMSG", token, message, JoinIds(recipients));
        }

        #endregion Supervisor

        #region ConnectionSubscriptions

        private readonly object _callEventsLock = new object();

        /// <summary>
        /// Sends the call events of the given agents (all when empty) that the session may view to the caller's callback channel.
        /// </summary>
        public ResultCode SubscribeToCallEventNotifications(string token, string connectionId, string subscriptionId, long[] agentIds)
        {
            AuthenticationRuntimeData authenticationData = GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;
            ICcaAPICallback callback = OperationContext.Current.GetCallbackChannel<ICcaAPICallback>();
            lock (authenticationData.Subscriptions)
            {
                CallEventSubscription subscription = authenticationData.Subscriptions.OfType<CallEventSubscription>()
                    .SingleOrDefault(s => s.ConnectionId == connectionId && s.Id == subscriptionId);
                if (subscription == null)
                {
                    subscription = new CallEventSubscription() { Id = subscriptionId, ConnectionId = connectionId };
                    authenticationData.Subscriptions.Add(subscription);
                }
                subscription.ConnectionValid = true;
                subscription.CallbackProxy = callback;
                subscription.AgentIds = agentIds != null ? agentIds.ToList() : null;
            }
            return VerifyRegistrationForCallEvents();
        }

        public ResultCode UnsubscribeFromCallEventNotifications(string token, string connectionId, string subscriptionId)
        {
            AuthenticationRuntimeData authenticationData = GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;
            lock (authenticationData.Subscriptions)
            {
                CallEventSubscription subscription = authenticationData.Subscriptions.OfType<CallEventSubscription>()
                    .SingleOrDefault(s => s.ConnectionId == connectionId && s.Id == subscriptionId);
                if (subscription != null)
                {
                    subscription.ConnectionValid = false;
                    authenticationData.Subscriptions.Remove(subscription);
                }
            }
            return VerifyRegistrationForCallEvents();
        }

        /// <summary>
        /// Asks the server to push call events (CALEVT) while any session holds a live call-event subscription, and to stop
        /// when none does; reconnected says the server forgot the last request.
        /// </summary>
        protected ResultCode VerifyRegistrationForCallEvents(bool reconnected = false)
        {
            bool wanted;
            lock (_authenticationRuntimeData)
                wanted = _authenticationRuntimeData.Any(a => { lock (a.Subscriptions) return a.Subscriptions.OfType<CallEventSubscription>().Any(s => s.ConnectionValid); });
            lock (_callEventsLock)
            {
                if (reconnected)
                    _ccaCallEventsEnabled = false;
                if (wanted == _ccaCallEventsEnabled)
                    return ResultCode.OK;
                ResultCode res = SendQuery(new SocketRequest("REGCEV") { Args = new[] { _sckHndl.ServiceToken, wanted ? "1" : "0" }, ParameterCount = new[] { 2 } });
                if (res == ResultCode.OK)
                    _ccaCallEventsEnabled = wanted;
                return res;
            }
        }

        #endregion ConnectionSubscriptions
    }
}
