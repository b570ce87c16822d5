/*
 * Resolves client tokens into cached authentication records and loads supervisor restrictions,
 * with reflection helpers that turn delimited strings into objects of a named type. A token lookup
 * first checks the shared `_authenticationRuntimeData` list and the `_rejectedTokens` set, and
 * only then sends a socket query whose answer names the token type and carries serialized session
 * data. The reset methods flag cached entries for re-verification and clear the rejected set, so
 * the next lookup of each flagged token goes back to the backend. Supervisor restrictions are
 * fetched as binary data per id and kept in `mapSupervisorRestrictions` until reset.
 */
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.Quota;
using ContactCenter.Models.Shared;
using ContactCenter.Models.Supervisor;
using ContactCenter.SocketBase;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel.Activation;
using System.Threading;
using System.Xml.Linq;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using System.Web;

using Compare = KellermanSoftware.CompareNetObjects.CompareObjects;
using Json = Newtonsoft.Json;

namespace CcaAPI
{
    public partial class Service : IAgentService, IDuplexAgentService, ICcaObjects, IDuplexCcaObjects, ICcaQuota, IDuplexCcaQuota, ICcaReports, IDuplexCcaReports, IService, IDuplexService
                            , IAgentService_V1, IDuplexAgentService_V1, ICcaObjects_V1, IDuplexCcaObjects_V1, ICcaQuota_V1, IDuplexCcaQuota_V1, ICcaReports_V1, IDuplexCcaReports_V1, IService_V1, IDuplexService_V1
    {
        /// <summary>
        /// Returns the runtime record for a token, or null when the token is unknown, rejected or
        /// not allowed; `allowExpired` also lets entries that fail `AuthenticationAllowed` through.
        /// </summary>
        protected AuthenticationRuntimeData GetAuthenticationRuntimeData(string token, bool allowExpired = false)
        {
            // Declared outside the lock so that a cached entry flagged with `ToVerify` stays in
            // hand and is refreshed in place by the branches below.
            AuthenticationRuntimeData authData = null;
            lock (_authenticationRuntimeData)
            {
                authData = _authenticationRuntimeData.Where(d => d.Token == token).SingleOrDefault();
                // Only an entry not flagged for verification is answered from the cache; a flagged
                // entry falls through to the backend query like a cache miss.
                if (authData != null && !authData.ToVerify)
                {
                    if (allowExpired || authData.AuthenticationAllowed)
                        return authData;
                    return null;
                }
            }
            // The rejected set is consulted only after the cache, so a token in it costs no socket
            // round trip.
            lock (_rejectedTokens)
            {
                if (_rejectedTokens.Contains(token))
                    return null;
            }
            // Answer index 1 holds the token type as a number and index 2 the serialized payload
            // read by the type branches below.
            SocketRequest sr = new SocketRequest("TOKDET") { Args = new[] { token }, ParameterCount = new[] { 3 } };
            ResultCode sendResult = SendQuery(sr);
            // A failed send leaves both the cache and the rejected set untouched, so the same
            // token is queried again on the next call.
            if (sendResult != ResultCode.OK)
                return null;
            // The flag is cleared as soon as the backend has answered, before the answer is
            // classified, and stays cleared even when a branch below then removes the entry.
            if (authData != null)
                authData.ToVerify = false;
            // `Convert.ToInt16` throws on a non-numeric answer, and that exception leaves this
            // method.
            Enums.TokenType tType = (Enums.TokenType)Convert.ToInt16(sr.Answer[1]);
            string tData = sr.Answer[2];
            if (tType == Enums.TokenType.Invalid)
            {
                lock (_rejectedTokens)
                {
                    _rejectedTokens.Add(token);
                }
                // A cached entry is not discarded if it is a session or a permanent token: it is
                // marked expired, so callers passing `allowExpired` can still see it.
                if (authData != null)
                {
                    if (authData is AgentSession)
                    {
                        (authData as AgentSession).Expired = true;
                    }
                    else if (authData is AuthenticationTokenData)
                    {
                        (authData as AuthenticationTokenData).ExpirationTime = DateTime.UtcNow;
                    }
                    else
                    {
                        lock (_authenticationRuntimeData)
                        {
                            _authenticationRuntimeData.Remove(authData);
                        }
                    }
                }
                // With `allowExpired`, the now-expired record is returned unless it is an
                // `ExternalSession`; with no cached entry the result is null either way.
                return allowExpired && !(authData is ExternalSession) ? authData : null;
            }
            else if (tType == Enums.TokenType.Session)
            {
                // Each of the three type branches follows the same steps: deserialize the payload,
                // find the agent, then add a new cache entry or refresh the one found earlier.
                AgentSession ses = CcaObjectSerializer.DeserializeObject<AgentSession>(tData);
                if (ses == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                // No loaded object lists means null without rejecting the token, so the same token
                // can succeed once objects are present.
                if (!_objects.Any())
                    return null;

                Agent agent = null;
                // `First` throws if no list holds `Agent` objects, and `SingleOrDefault` throws if
                // two agents share the id.
                List<Agent> agents = _objects.First(o => o.ObjectType == typeof(Agent)).Objects.Cast<Agent>().ToList();
                if (agents.Any())
                    agent = agents.SingleOrDefault(a => a.Id == ses.AgentId);
                // A payload naming an agent that is not loaded rejects the token until the next
                // reset clears the rejected set.
                if (agent == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                lock (_authenticationRuntimeData)
                {
                    if (authData == null || !(authData is AgentSession))
                    {
                        // Another thread may have cached this token since the first lock was
                        // released. Returning that entry instead of adding keeps one entry per
                        // token, which the SingleOrDefault at the top relies on, since it throws on
                        // duplicates.
                        if (_authenticationRuntimeData.Any(d => d.Token == token))
                            return _authenticationRuntimeData.Single(d => d.Token == token);
                        // Both activity times start at local now; the restriction comes from the
                        // agent record and the module from the token payload.
                        authData = new AgentSession
                        {
                            AgentId = ses.AgentId,
                            FirstActivity = DateTime.Now,
                            LastActivity = DateTime.Now,
                            RestrictionId = agent.RestrictionId,
                            ModuleId = ses.ModuleId,
                            Token = token
                        };
                        _authenticationRuntimeData.Add(authData);
                    }
                    else
                    {
                        // The found entry is updated in place, so other holders of the same object
                        // see the new agent, restriction and module.
                        authData.AgentId = agent.Id;
                        authData.LastActivity = DateTime.Now;
                        authData.RestrictionId = agent.RestrictionId;
                        authData.ModuleId = ses.ModuleId;
                    }
                }
            }
            else if (tType == Enums.TokenType.Permanent)
            {
                // Same steps as the session branch, but the agent is matched on `UserId` and the
                // expiry is copied from the payload.
                AuthenticationToken ses = CcaObjectSerializer.DeserializeObject<AuthenticationToken>(tData);
                if (ses == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                if (!_objects.Any())
                    return null;

                Agent agent = null;
                List<Agent> agents = _objects.First(o => o.ObjectType == typeof(Agent)).Objects.Cast<Agent>().ToList();
                if (agents.Any())
                    agent = agents.SingleOrDefault(a => a.Id == ses.UserId);
                if (agent == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                lock (_authenticationRuntimeData)
                {
                    if (authData == null || !(authData is AuthenticationTokenData))
                    {
                        if (_authenticationRuntimeData.Any(d => d.Token == token))
                            return _authenticationRuntimeData.Single(d => d.Token == token);
                        // `agent.Id` equals `ses.UserId` here because the agent was matched on it.
                        authData = new AuthenticationTokenData
                        {
                            AgentId = agent.Id,
                            FirstActivity = DateTime.Now,
                            LastActivity = DateTime.Now,
                            RestrictionId = agent.RestrictionId,
                            ModuleId = ses.ModuleId,
                            ExpirationTime = ses.ExpiresAt,
                            Token = token
                        };
                        _authenticationRuntimeData.Add(authData);
                    }
                    else
                    {
                        // The `else` branch also reloads `ExpirationTime` from the payload, so an
                        // expiry extended on the backend takes effect on the next verification.
                        authData.AgentId = agent.Id;
                        authData.LastActivity = DateTime.Now;
                        authData.RestrictionId = agent.RestrictionId;
                        authData.ModuleId = ses.ModuleId;
                        (authData as AuthenticationTokenData).ExpirationTime = ses.ExpiresAt;
                    }
                }
            }
            else if (tType == Enums.TokenType.ExternalSession)
            {
                // Same steps as the session branch, for external sessions matched on `AgentId`.
                ExternalSession ses = CcaObjectSerializer.DeserializeObject<ExternalSession>(tData);
                if (ses == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                if (!_objects.Any())
                    return null;

                Agent agent = null;
                List<Agent> agents = _objects.First(o => o.ObjectType == typeof(Agent)).Objects.Cast<Agent>().ToList();
                if (agents.Any())
                    agent = agents.SingleOrDefault(a => a.Id == ses.AgentId);
                if (agent == null)
                {
                    lock (_rejectedTokens)
                    {
                        _rejectedTokens.Add(token);
                    }
                    lock (_authenticationRuntimeData)
                    {
                        _authenticationRuntimeData.Remove(authData);
                    }
                    return null;
                }

                lock (_authenticationRuntimeData)
                {
                    if (authData == null || !(authData is ExternalSession))
                    {
                        if (_authenticationRuntimeData.Any(d => d.Token == token))
                            return _authenticationRuntimeData.Single(d => d.Token == token);
                        authData = new ExternalSession
                        {
                            AgentId = ses.AgentId,
                            FirstActivity = DateTime.Now,
                            LastActivity = DateTime.Now,
                            RestrictionId = agent.RestrictionId,
                            ModuleId = ses.ModuleId,
                            Token = token
                        };
                        _authenticationRuntimeData.Add(authData);
                    }
                    else
                    {
                        authData.AgentId = agent.Id;
                        authData.LastActivity = DateTime.Now;
                        authData.RestrictionId = agent.RestrictionId;
                        authData.ModuleId = ses.ModuleId;
                    }
                }
            }
            // For a type value none of the branches handle, the earlier cached entry, or null, is
            // returned with only its verify flag cleared.
            return authData;
        }

        /// <summary>
        /// Returns the cached restriction for an id, or fetches it as binary data, builds it and
        /// caches it; returns null if the fetch fails or yields no bytes.
        /// </summary>
        protected SupervisorRestriction GetSupervisorRestriction(long restrictionId)
        {
            object lockObj = null;
            lock (lockSupervisorRestrictions)
            {
                // A cache hit returns without any socket traffic.
                if (mapSupervisorRestrictions.ContainsKey(restrictionId))
                    return mapSupervisorRestrictions [restrictionId];
                // A fresh lock object is stored for this id and the fetch runs under it, so
                // `lockSupervisorRestrictions` is not held during the socket call.
                lockObj = new object();
                mapSupervisorRestrictionLocks [restrictionId] = lockObj;
            }
            byte[] xml = null;
            lock (lockObj)
            {
                // The request asks for a binary reply; the result bytes are read from
                // `srGet.Bytes` after the send.
                SocketRequest srGet = new SocketRequest("GETSRT") { Args = new[] { _sckHndl.ServiceToken, Convert.ToString(restrictionId) }, ParameterCount = new[] { 3 }, CommandType = CommandType.WaitBinaryObject };
                ResultCode sendResult = SendQuery(srGet, 1);
                // On failure nothing is cached, so a later call retries the fetch.
                if (sendResult != ResultCode.OK)
                    return null;
                xml = srGet.Bytes;
            }

            if(xml == null)
                return null;

            // The callback lets the restriction resolve related objects through this service's
            // `GetRelatedObject`.
            SupervisorRestriction supervisorRestriction = new SupervisorRestriction(xml);
            supervisorRestriction.SetGetRelatedObjectCallback(new SupervisorRestriction.GetRelatedObjectCallback(this.GetRelatedObject));
            lock(lockSupervisorRestrictions)
            {
                // Indexer assignment overwrites, so if two callers fetch the same id, the object
                // stored last is the one kept.
                mapSupervisorRestrictions[restrictionId] = supervisorRestriction;
                mapSupervisorRestrictionLocks[restrictionId] = new object();
            }
            return supervisorRestriction;
        }

        /// <summary>
        /// Drops the cached restriction and its lock object so the next `GetSupervisorRestriction`
        /// refetches the restriction.
        /// </summary>
        protected void ResetSupervisorRestriction(long restrictionId)
        {
            lock(lockSupervisorRestrictions)
            {
                mapSupervisorRestrictions.Remove(restrictionId);
                mapSupervisorRestrictionLocks.Remove(restrictionId);
            }
            // Cached token entries hold a `RestrictionId`, so all of them are flagged to be
            // checked again against the backend.
            ResetCachedAuthenticationTokens();
        }

        /// <summary>
        /// Flags cached entries for re-verification instead of removing them; the next lookup of
        /// each flagged token queries the backend again and refreshes the entry.
        /// </summary>
        protected void ResetCachedAuthenticationTokens(long moduleId = -1L)
        {
            lock(_authenticationRuntimeData)
            {
                foreach (AuthenticationRuntimeData d in _authenticationRuntimeData)
                {
                    // A `moduleId` of zero or less, including the default -1, flags every entry;
                    // for example, 5 flags only entries whose `ModuleId` is 5.
                    if (moduleId <= 0 || d.ModuleId == moduleId)
                        d.ToVerify = true;
                }
            }
            // The rejected set is cleared whatever the module, so any token rejected before is
            // queried again.
            lock (_rejectedTokens)
            {
                _rejectedTokens.Clear();
            }
        }

        /// <summary>
        /// Builds objects of type `objType` from `name="value"` pairs, where each name is a
        /// property name followed by a digit index and the values are grouped property by property.
        /// </summary>
        private List<object> StringToObjects(string str, string objType)
        {
            int step = 0;
            int j = 0;
            int count = 0;
            string name = "";
            List<string> listName = new List<string>();
            List<object> listObjects = new List<object>();
            var charNumber = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            // Example: `Id1="7" Id2="8" Name1="a" Name2="b"` splits into alternating name and
            // value parts, ending with an empty part.
            string[] strArray = str.Split('"');
            foreach (string s in strArray)
            {
                // An empty value part is allowed, but an empty name part, such as the trailing one
                // in the example, ends parsing.
                if (String.IsNullOrEmpty(s) && step != 1)
                    break;
                switch (step)
                {

                    case 0:

                        // `Id2=` becomes `Id`: the equals sign is removed, then spaces, then
                        // trailing digits.
                        string answer = s.Replace("=", "").Trim().TrimEnd(charNumber);
                        step++;
                        j++;
                        if (answer != name)
                        {
                            name = answer;
                            count = count + 1;
                            listName.Add(answer);
                            j = 1;
                        }
                        // Objects are created only while the first property name is read: the two
                        // `Id` entries in the example create two objects, and the `Name` entries
                        // reuse them through `j`, which restarts at 1 for each new name.
                        if (count == 1)
                        {
                            object obj = Activator.CreateInstance(Type.GetType(objType));
                            listObjects.Add(obj);
                        }
                        break;
                    case 1:
                        string valueName = listName.Last();
                        // The property is looked up by name, so a name with no matching property
                        // throws; only `Int32` properties are converted, and all others receive
                        // the raw string.
                        string valueType = listObjects.First().GetType().GetProperty(valueName).PropertyType.ToString();
                        string valueStr = s;
                        object value = valueStr;
                        if (valueType == "System.Int32")
                        {
                            value = Convert.ToInt32(valueStr);
                        }
                        listObjects.First().GetType().GetProperty(valueName).SetValue(listObjects[j - 1], value, null);
                        step = 0;
                        break;
                }
            }

            return listObjects;
        }

        /// <summary>
        /// Pairs ids and names that are split on vertical tabs, by position: `1\v2` and `a\vb` give
        /// two objects, with Id 1 and Name a, then Id 2 and Name b.
        /// </summary>
        private List<object> StringToIdName(string ids, string names, string objType)
        {
            List<object> listObjects = new List<object>();

            string[] strId = ids.Split('\v');
            string[] strName = names.Split('\v');
            int i = 0;
            foreach (string s in strId)
            {
                object obj = Activator.CreateInstance(Type.GetType(objType));
                listObjects.Add(obj);
                // The id is set as a string, so the `Id` property must accept one; fewer names
                // than ids throws at `strName[i]`.
                listObjects.First().GetType().GetProperty("Id").SetValue(listObjects[i], s, null);
                listObjects.First().GetType().GetProperty("Name").SetValue(listObjects[i], strName[i], null);
                i++;

            }

            return listObjects;
        }

        /// <summary>
        /// Same grouping rules as `StringToObjects`, but the input is already split into triplets
        /// of name, one skipped token and a value wrapped in one character on each side, for
        /// example `Id1`, `=`, `"7"`.
        /// </summary>
        private List<object> StringToObjectsO(string[] str, string objType)
        {
            int step = 0;
            int j = 0;
            int count = 0;
            string name = "";
            List<string> listName = new List<string>();
            List<object> listObjects = new List<object>();
            var charNumber = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            foreach (string s in str)
            {
                try
                {
                    // An empty token ends parsing, except in the middle position of a triplet,
                    // which is skipped whatever it holds.
                    if (!String.IsNullOrEmpty(s) || step == 1)
                    {
                        switch (step)
                        {

                            case 0:

                                string answer = s.Replace("=", "").Trim().TrimEnd(charNumber);
                                step++;
                                j++;
                                if (answer != name)
                                {
                                    name = answer;
                                    count = count + 1;
                                    listName.Add(answer);
                                    j = 1;
                                }
                                if (count == 1)
                                {
                                    object obj = Activator.CreateInstance(Type.GetType(objType));
                                    listObjects.Add(obj);
                                }
                                break;
                            case 1:
                                // The middle token of each triplet is skipped without being read.
                                step = step + 1;
                                break;
                            case 2:



                                step = 0;
                                string valueName = listName.Last();
                                string valueType = listObjects.First().GetType().GetProperty(valueName).PropertyType.ToString();
                                // This drops the first and last character, so a value token
                                // shorter than two characters throws. The catch below then skips
                                // that value, and the next token is read as a name.
                                string valueStr = s.Substring(1, s.Length - 1);
                                valueStr = valueStr.Substring(0, valueStr.Length - 1);
                                object value = valueStr;
                                if (valueType == "System.Int32")
                                {
                                    // A non-numeric value for an `Int32` property throws here; the
                                    // catch skips that value, and parsing continues with the next
                                    // name.
                                    value = Convert.ToInt32(valueStr);
                                }
                                listObjects.First().GetType().GetProperty(valueName).SetValue(listObjects[j - 1], value, null);
                                break;

                            default:

                                break;
                        }

                    }
                    else
                        break;
                }
                catch (Exception)
                {

                }
            }

            return listObjects;
        }

        /// <summary>
        /// Waits up to 3000 ms for both startup events; after a timeout the flag stays false, so
        /// the next call waits again, and once it is set, calls return at once.
        /// </summary>
        private void checkThread()
        {
            if (!_communicationThreadsStarted)
            {
                WaitHandle[] handles = { _startThreadCommunicationEvent, _startThreadAsyncCommandEvent };
                if (WaitHandle.WaitAll(handles, 3000))
                    _communicationThreadsStarted = true;
            }
        }
    }
}
