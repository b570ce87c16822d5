/*
 * Reports the socket link state and the service settings, hands out the results of asynchronous
 * requests, and handles sign-in, sessions and permanent tokens. Most methods send a text command
 * to the server and read payload values from fixed positions in its answer. Shared collections are
 * locked around each use: the _authenticationRuntimeData list is locked before any entry's
 * Subscriptions, and _pendingRequests is locked for each lookup. A successful logout or token
 * deletion goes through DropToken, which removes the token's runtime entries and records the token
 * as rejected. Keep-alive and token updates only change the matching entries.
 */
using CcaAPI.Helpers;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace CcaAPI
{
    public partial class Service
    {
        #region Service status and settings

        public ResultCode GetSocketStatus(ref SocketState status)
        {
            // A disconnected socket takes precedence; a connected one counts as Ready only once
            // _ready is set, so connected with _ready false gives Connected.
            status = !_sckHndl.Connected ? SocketState.Disconnected : _ready ? SocketState.Ready : SocketState.Connected;
            return ResultCode.OK;
        }

        /// <summary>
        /// Signs the service in again and reloads objects, events, restrictions and cached tokens.
        /// </summary>
        public void ResetService()
        {
            // Clearing _ready first makes GetSocketStatus report Connected instead of Ready while
            // Initialize reloads.
            _ready = false;
            Initialize(null);
        }

        public string GetIPAddress()
        {
            OperationContext context = OperationContext.Current;
            // Outside a WCF call there is no OperationContext, and then an empty string comes back
            // instead of null, the same as when the remote endpoint property is absent.
            if (context == null || !context.IncomingMessageProperties.ContainsKey(RemoteEndpointMessageProperty.Name))
                return "";
            return ((RemoteEndpointMessageProperty)context.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]).Address;
        }

        /// <summary>
        /// Marks every subscription made over the connection as reachable or not.
        /// </summary>
        public void SetSessionState(string connectionId, bool connected)
        {
            // The list lock is held while each entry's Subscriptions is locked, and that nesting
            // order is kept by any code that takes both locks. Only subscriptions whose
            // ConnectionId matches exactly are changed, across all entries.
            lock (_authenticationRuntimeData)
            {
                foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData)
                {
                    lock (authObj.Subscriptions)
                    {
                        foreach (Subscription subscription in authObj.Subscriptions.Where(s => s.ConnectionId == connectionId))
                            subscription.ConnectionValid = connected;
                    }
                }
            }
        }

        /// <summary>
        /// The texts of a language by key, from GETLNG (one "key=text" per line).
        /// </summary>
        public Dictionary<string, string> GetLanguage(string langid)
        {
            string[] answer;
            Dictionary<string, string> texts = new Dictionary<string, string>();
            // A failed GETLNG gives an empty dictionary, never null.
            if (SendCommand("GETLNG", out answer, langid) != ResultCode.OK)
                return texts;
            foreach (string line in answer[2].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits a line, so "title=a=b\r" yields key "title" and value
                // "a=b". A line that starts with '=' or has no '=' is skipped, and a repeated key
                // keeps its last text.
                int split = line.IndexOf('=');
                if (split > 0)
                    texts[line.Substring(0, split)] = line.Substring(split + 1).TrimEnd('\r');
            }
            return texts;
        }

        public CcaSocketConfiguration GetCcaConfiguration()
        {
            // Connected is read at call time, so the returned object only reflects the socket
            // state at that moment.
            return new CcaSocketConfiguration { Host = _serviceConfig.CcaServerHost, Port = _serviceConfig.CcaServerPort, Connected = _sckHndl.Connected };
        }

        public Helpers.ServiceConfiguration GetServiceConfiguration()
        {
            return _serviceConfig;
        }

        public string GetServiceId()
        {
            return _serviceId;
        }

        public ResultCode GetServerTime(ref string time)
        {
            string[] answer;
            // Asks with the service's own token instead of one supplied by a caller.
            ResultCode res = SendCommand("SRVTIM", out answer, _sckHndl.ServiceToken);
            if (res == ResultCode.OK)
                time = answer[2];
            return res;
        }

        /// <summary>
        /// The number of the last object change notification.
        /// </summary>
        public long GetUpdateId()
        {
            // Interlocked.Read keeps the 64-bit read atomic even in 32-bit processes, where a
            // plain long read could tear.
            return Interlocked.Read(ref _updCnt);
        }

        /// <summary>
        /// An asynchronous request with its final answer; Pending while it runs. destroy forgets it.
        /// </summary>
        public ResultCode GetCcaRequest(long qid, bool destroy, ref SocketRequest req)
        {
            lock (_pendingRequests)
            {
                PendingRequest pending;
                // An unknown id gives ObjectNotFound and an unanswered one gives Pending. In the
                // Pending case the entry stays even when destroy is true, so a request is
                // forgotten only after its answer has been fetched.
                if (!_pendingRequests.TryGetValue(qid, out pending))
                    return ResultCode.ObjectNotFound;
                if (pending.Answer == null)
                    return ResultCode.Pending;
                // When no original request was kept, a new one is built and named after the first
                // answer element, and the stored answer and bytes are then copied onto it.
                req = pending.Request ?? new SocketRequest(pending.Answer[0]);
                req.Answer = pending.Answer;
                req.Bytes = pending.Bytes;
                if (destroy)
                    _pendingRequests.Remove(qid);
                return ResultCode.OK;
            }
        }

        public ResultCode GetCcaRequestProgress(long qid, ref int progress)
        {
            lock (_pendingRequests)
            {
                PendingRequest pending;
                if (!_pendingRequests.TryGetValue(qid, out pending))
                    return ResultCode.ObjectNotFound;
                // Progress stays readable after the answer arrives, until GetCcaRequest removes
                // the entry with destroy.
                progress = pending.Progress;
                return ResultCode.OK;
            }
        }

        #endregion Service status and settings

        #region Sign-in and sessions

        private Agent FindAgent(string agentId)
        {
            List<Agent> agents = null;
            long id;
            // A non-numeric id or a failed lookup gives null, and an empty result also gives null
            // through FirstOrDefault.
            if (!long.TryParse(agentId, out id) || !GetTypedObjectsOnlyFromMemory(new[] { id }, ref agents))
                return null;
            return agents.FirstOrDefault();
        }

        public ResultCode LogIn(long agentId, string password, string module, ref string token)
        {
            string[] answer;
            ResultCode res = SendCommand("AGTLOG", out answer, agentId.ToString(), password, module);
            if (res == ResultCode.OK)
                token = answer[2];
            return res;
        }

        public ResultCode UserLogIn(string username, string password, string module, ref string token, ref long remainingSeconds, ref Agent agent)
        {
            string[] answer;
            ResultCode res = SendCommand("USRLOG", out answer, username, password, module);
            if (res == ResultCode.OK)
            {
                token = answer[2];
                // The answer carries the token, the remaining seconds and the agent id in its
                // third to fifth elements. long.Parse throws if the seconds are not numeric, and
                // agent may be null even when the result is OK.
                remainingSeconds = long.Parse(answer[3]);
                agent = FindAgent(answer[4]);
            }
            return res;
        }

        /// <summary>
        /// A new session for the agent of token (a session or permanent token).
        /// </summary>
        public ResultCode CreateSession(string token, bool allowKeepAlive, ref string newToken, ref long remainingSeconds, ref Agent agent)
        {
            string[] answer;
            // allowKeepAlive goes out as "1" or "0".
            ResultCode res = SendCommand("SESNEW", out answer, token, allowKeepAlive ? "1" : "0");
            if (res == ResultCode.OK)
            {
                newToken = answer[2];
                remainingSeconds = long.Parse(answer[3]);
                agent = FindAgent(answer[4]);
            }
            return res;
        }

        public ResultCode GetRemainingSession(string token, ref long seconds)
        {
            string[] answer;
            ResultCode res = SendCommand("SESREM", out answer, token);
            if (res == ResultCode.OK)
                seconds = long.Parse(answer[2]);
            return res;
        }

        public ResultCode KeepAlive(string token)
        {
            ResultCode res = SendCommand("KEEPAL", token);
            if (res == ResultCode.OK)
            {
                lock (_authenticationRuntimeData)
                {
                    // Runs only after the server accepts the keep-alive; every runtime entry for
                    // the token, possibly several, gets the local time as its last activity.
                    foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(d => d.Token == token))
                        authObj.LastActivity = DateTime.Now;
                }
            }
            return res;
        }

        public ResultCode CheckToken(string token, int customTimeout)
        {
            Enums.TokenType type = Enums.TokenType.Invalid;
            ResultCode res = GetTokenType(token, ref type, customTimeout);
            if (res != ResultCode.OK)
                return res;
            // Failures of the query pass through unchanged; only a successful query that returns
            // the Invalid type becomes InvalidToken.
            return type == Enums.TokenType.Invalid ? ResultCode.InvalidToken : ResultCode.OK;
        }

        /// <summary>
        /// The kind of token as the server knows it (TOKDET); customTimeout in seconds, 0 for the default.
        /// </summary>
        public ResultCode GetTokenType(string token, ref Enums.TokenType type, int customTimeout)
        {
            checkThread();
            // This command goes through SendQuery so that the custom timeout can apply, and the
            // type is read from the second answer element as a 16-bit number.
            SocketRequest req = new SocketRequest("TOKDET") { Args = new[] { token }, ParameterCount = new[] { 3 } };
            ResultCode res = SendQuery(req, customTimeout);
            if (res == ResultCode.OK)
                type = (Enums.TokenType)Convert.ToInt16(req.Answer[1]);
            return res;
        }

        private void DropToken(string token)
        {
            // The two locks are taken one after the other without nesting, so for a short time the
            // token may be in neither the runtime list nor the rejected set.
            lock (_authenticationRuntimeData)
                _authenticationRuntimeData.RemoveAll(d => d.Token == token);
            lock (_rejectedTokens)
                _rejectedTokens.Add(token);
        }

        public ResultCode LogOut(string token)
        {
            ResultCode res = SendCommand("LOGOUT", token);
            // Local records are dropped only when the server confirms the logout.
            if (res == ResultCode.OK)
                DropToken(token);
            return res;
        }

        #endregion Sign-in and sessions

        #region Permanent authentication tokens

        /// <summary>
        /// Creates (empty Token) or updates a permanent token; newToken receives it as stored.
        /// </summary>
        public ResultCode SetAuthenticationToken(string token, ref AuthenticationToken newToken)
        {
            string[] answer;
            ResultCode res = SendCommand("SETAUT", out answer, token, CcaObjectSerializer.SerializeObject(newToken));
            if (res == ResultCode.OK)
            {
                newToken = CcaObjectSerializer.DeserializeObject<AuthenticationToken>(answer[2]);
                // The token is copied to a local because a ref parameter cannot be used inside the
                // Where lambda; entries that use it are flagged ToVerify instead of being dropped.
                string changed = newToken.Token;
                lock (_authenticationRuntimeData)
                {
                    foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(d => d.Token == changed))
                        authObj.ToVerify = true;
                }
            }
            return res;
        }

        public ResultCode DeleteAuthenticationToken(string token, string tokenToDelete)
        {
            ResultCode res = SendCommand("DELAUT", token, tokenToDelete);
            // Drops the deleted token, not the caller's own, from the runtime list and marks it as
            // rejected.
            if (res == ResultCode.OK)
                DropToken(tokenToDelete);
            return res;
        }

        #endregion Permanent authentication tokens
    }
}
