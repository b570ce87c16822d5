/*
 * Connects the service to the CCA server over a socket, signs it in, and keeps an in-memory copy
 * of the server's objects in line with what the server pushes back. Initialize runs first on a
 * timer. It runs again whenever the communication thread sees the connection drop, and it starts
 * the two background threads the first time it succeeds. The communication thread handles object
 * updates, object events and call events directly. It queues every other pushed message for the
 * async command thread, which matches progress messages and final answers to pending requests by
 * request id. Object reads, writes and deletes check the caller's token against its supervisor
 * restriction before reaching the server or the cache.
 */
using CcaAPI.Helpers;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using ContactCenter.Models.Supervisor;
using ContactCenter.SocketBase;
using log4net;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace CcaAPI
{
    public partial class Service
    {
        #region fields

        private static readonly ILog log = LogManager.GetLogger(typeof(Service));
        /// <summary>
        /// SendQuery maps a timeout of 0 to DefaultTimeoutMs and a negative timeout to
        /// LongestTimeoutMs.
        /// </summary>
        private const int DefaultTimeoutMs = 30000;
        private const int LongestTimeoutMs = 600000;
        /// <summary>
        /// Delay before Initialize is re-armed after a failed start-up.
        /// </summary>
        private const int InitRetryMs = 5000;

        /// <summary>
        /// One MemoryObject per object type. LoadObjects replaces the whole list, and StoreObject
        /// assigns a fresh Objects list instead of changing the old one, so a reader still
        /// enumerating the previous list is not disturbed.
        /// </summary>
        private List<MemoryObject> _objects = new List<MemoryObject>();
        private readonly object _objectsLock = new object();
        private readonly SocketHandler _sckHndl;
        private FileCache _FileCache;
        /// <summary>
        /// Replaced by LoadKnownEvents with the comma-separated names from LSTEVT; it keeps its old
        /// contents when that query fails.
        /// </summary>
        private HashSet<string> knownEvents = new HashSet<string>();
        /// <summary>
        /// Keys are "objectType|eventName". The set is also the lock for REGEVT registration, and
        /// Initialize sends every key again after a reconnect.
        /// </summary>
        private readonly HashSet<string> _registeredObjectEvents = new HashSet<string>();
        private readonly List<AuthenticationRuntimeData> _authenticationRuntimeData = new List<AuthenticationRuntimeData>();
        private readonly HashSet<string> _rejectedTokens = new HashSet<string>();
        private readonly object lockSupervisorRestrictions = new object();
        /// <summary>
        /// Restrictions by restriction id, guarded by lockSupervisorRestrictions; both maps are
        /// emptied on each start-up.
        /// </summary>
        private readonly Dictionary<long, SupervisorRestriction> mapSupervisorRestrictions = new Dictionary<long, SupervisorRestriction>();
        private readonly Dictionary<long, object> mapSupervisorRestrictionLocks = new Dictionary<long, object>();
        /// <summary>
        /// Set by each background thread as soon as it begins running.
        /// </summary>
        private readonly ManualResetEvent _startThreadCommunicationEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _startThreadAsyncCommandEvent = new ManualResetEvent(false);
        /// <summary>
        /// Serialises Initialize, so a retry and a restart request never run at once.
        /// </summary>
        private readonly object _initLock = new object();
        /// <summary>
        /// Volatile because it is written on the timer thread and read on the communication thread;
        /// it is true only after a complete, successful Initialize.
        /// </summary>
        private volatile bool _ready;
        /// <summary>
        /// Taken from field 3 of the SRVLOG answer.
        /// </summary>
        private string _serviceId;

        /// <summary>
        /// Pushed messages that are not object updates, object events or call events, for the AsyncCommandThread.
        /// </summary>
        private readonly BlockingCollection<SocketRequest> _asyncMessages = new BlockingCollection<SocketRequest>();

        /// <summary>
        /// Handlers of pushed messages by name, run on the AsyncCommandThread. A part that expects a pushed
        /// message of its own adds its name here.
        /// </summary>
        private readonly Dictionary<string, Action<SocketRequest>> _pushHandlers;

        /// <summary>
        /// Asynchronous requests by request id: registered by RegisterPendingRequest or made by their pushed
        /// progress or answer, whichever comes first.
        /// </summary>
        private readonly Dictionary<long, PendingRequest> _pendingRequests = new Dictionary<long, PendingRequest>();

        /// <summary>
        /// Joins a request with its pushed progress and final answer, which can arrive in either
        /// order. Delivered ensures the completion callback runs at most once.
        /// </summary>
        private class PendingRequest
        {
            public SocketRequest Request;
            public Action<SocketRequest> Completed;
            /// <summary>
            /// Percentage from ASYPRG messages; set to 100 when the final answer arrives.
            /// </summary>
            public int Progress;
            public string[] Answer;
            public byte[] Bytes;
            /// <summary>
            /// Time the final answer arrived. Entries whose DoneAt is more than an hour old are
            /// removed whenever another final answer is handled.
            /// </summary>
            public DateTime? DoneAt;
            public bool Delivered;
        }

        #endregion fields

        #region start-up

        /// <summary>
        /// Uses the configuration returned by ServiceConfiguration.Load.
        /// </summary>
        public Service() : this(ServiceConfiguration.Load())
        {
        }

        /// <summary>
        /// Does no network work itself. The timer fires Initialize once at once on a pool thread,
        /// and later runs are scheduled explicitly through _initTimer.Change.
        /// </summary>
        public Service(ServiceConfiguration serviceConfig)
        {
            _serviceConfig = serviceConfig;
            _FileCache = new FileCache(_serviceConfig.FileCacheFolder);
            _sckHndl = new SocketHandler(_serviceConfig.CcaServerHost, _serviceConfig.CcaServerPort);
            // SURFIR and FASINR share one handler; ANORDY receives the whole message, not only its
            // answer fields.
            _pushHandlers = new Dictionary<string, Action<SocketRequest>>
            {
                { "SURFIR", m => FinishInterviewSearch(m.Answer) },
                { "FASINR", m => FinishInterviewSearch(m.Answer) },
                { "QUOUPD", m => OnQuotaUpdated(m.Answer) },
                { "ANORDY", OnRecordingProcessed }
            };
            _initTimer = new System.Threading.Timer(Initialize, null, 0, Timeout.Infinite);
        }

        /// <summary>
        /// Connects to the CCA server, signs the service in, loads the objects and the known events and starts
        /// the communication threads. Runs on _initTimer and again after the connection was lost; retries
        /// every InitRetryMs until it succeeds.
        /// </summary>
        private void Initialize(object state)
        {
            lock (_initLock)
            {
                try
                {
                    // A second trigger, such as a retry coinciding with a restart request, returns
                    // without reconnecting when the service is already up.
                    if (_ready && _sckHndl.Connected)
                        return;
                    // Cleared first, so the communication thread does not request another restart
                    // while this one is in progress; a failure here reschedules through the catch
                    // instead.
                    _ready = false;
                    if (!_sckHndl.Connect())
                        throw new InvalidOperationException("CCA server not reachable at " + _serviceConfig.CcaServerHost + ":" + _serviceConfig.CcaServerPort);

                    // Signs in with the service agent id, password and module. Field 2 of the
                    // answer is the service token and field 3 the service id.
                    SocketRequest req = new SocketRequest("SRVLOG") { Args = new[] { _serviceConfig.ServiceAgentId.ToString(), _serviceConfig.ServicePassword, _serviceConfig.ServiceModule }, ParameterCount = new[] { 4 } };
                    ResultCode res = SendQuery(req);
                    if (res != ResultCode.OK)
                        throw new InvalidOperationException("Service sign-in failed: " + res);
                    // Later requests send this token as their first argument, and
                    // GetTokenRestriction compares against it to recognise the service itself.
                    _sckHndl.ServiceToken = req.Answer[2];
                    _serviceId = req.Answer[3];

                    // Objects and known events are reloaded on every start-up, so the cache
                    // reflects the server after a reconnect.
                    LoadObjects();
                    LoadKnownEvents();
                    // Each key is split at '|' into type and event name and registered again under
                    // the new token. The result is not checked, and the key stays in the set
                    // either way.
                    lock (_registeredObjectEvents)
                    {
                        foreach (string key in _registeredObjectEvents)
                        {
                            string[] parts = key.Split('|');
                            SendQuery(new SocketRequest("REGEVT") { Args = new[] { _sckHndl.ServiceToken, parts[0], parts[1] }, ParameterCount = new[] { 2 } });
                        }
                    }
                    // Cached restrictions built before the reconnect are discarded.
                    lock (lockSupervisorRestrictions)
                    {
                        mapSupervisorRestrictions.Clear();
                        mapSupervisorRestrictionLocks.Clear();
                    }
                    ResetCachedAuthenticationTokens();
                    VerifyRegistrationForCallEvents(true);

                    // The threads are created only on the first successful start-up; later runs
                    // leave the running ones in place. They are background threads, so they do not
                    // keep the process alive.
                    if (CommunicationThread == null)
                    {
                        CommunicationThread = new Thread(RunCommunicationThread) { IsBackground = true, Name = "CcaAPI communication" };
                        CommunicationThread.Start();
                        AsyncCommandThread = new Thread(RunAsyncCommandThread) { IsBackground = true, Name = "CcaAPI async commands" };
                        AsyncCommandThread.Start();
                    }
                    // Set only after every step above has succeeded.
                    _ready = true;
                    log.Info("Connected to the CCA server, " + _objects.Sum(o => o.Objects.Count) + " objects loaded");
                }
                catch (Exception e)
                {
                    // Any failure, including an unreachable server or a rejected sign-in, re-arms
                    // the timer for one more attempt after InitRetryMs.
                    log.Warn("Start-up failed, retrying: " + e.Message);
                    _initTimer.Change(InitRetryMs, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Loads each object type mapped by GetTypesForCcaObjectType. An enum value whose class is
        /// already loaded is skipped, so a class shared by several values is queried once.
        /// </summary>
        private void LoadObjects()
        {
            List<MemoryObject> loaded = new List<MemoryObject>();
            foreach (CcaObjectType ccaType in Enum.GetValues(typeof(CcaObjectType)))
            {
                Type objectType = null, settingsType = null;
                if (!GetTypesForCcaObjectType(ccaType, ref objectType, ref settingsType) || loaded.Any(m => m.ObjectType == objectType))
                    continue;
                List<object> objects;
                // A type that fails to load is logged and left out. GetTypedObjects then reads it
                // from the server because memory does not hold it.
                ResultCode res = QueryObjects(_sckHndl.ServiceToken, objectType, null, null, null, out objects);
                if (res == ResultCode.OK)
                    loaded.Add(new MemoryObject { ObjectType = objectType, Objects = objects });
                else
                    log.Warn("Objects of type " + objectType.Name + " not loaded: " + res);
            }
            // Existing QuotaObject entries are carried over from the previous list and appended
            // after the freshly loaded types.
            lock (_objectsLock)
                _objects = loaded.Concat(_objects.Where(m => m.ObjectType == typeof(QuotaObject))).ToList();
        }

        private void LoadKnownEvents()
        {
            SocketRequest req = new SocketRequest("LSTEVT") { Args = new[] { _sckHndl.ServiceToken }, ParameterCount = new[] { 3 } };
            if (SendQuery(req) == ResultCode.OK)
                knownEvents = new HashSet<string>(req.Answer[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        #endregion start-up

        #region communication threads

        /// <summary>
        /// Takes the messages the server pushes: object updates, object events and call events are handled
        /// here, all others go to the AsyncCommandThread. A lost connection starts Initialize again.
        /// </summary>
        private void RunCommunicationThread()
        {
            _startThreadCommunicationEvent.Set();
            while (true)
            {
                try
                {
                    // On the first check that finds the link down while ready, _ready is cleared
                    // and Initialize is triggered at once. Further checks only sleep until the
                    // connection is back.
                    if (!_sckHndl.Connected)
                    {
                        if (_ready)
                        {
                            _ready = false;
                            log.Warn("Connection to the CCA server lost");
                            _initTimer.Change(0, Timeout.Infinite);
                        }
                        Thread.Sleep(500);
                        continue;
                    }
                    SocketRequest msg;
                    // Waits at most 500 ms, so the connection check above runs regularly even when
                    // nothing is pushed.
                    if (!_sckHndl.TryTakePushed(out msg, 500))
                        continue;
                    // Field 0 is the message name; the data starts at field 2. OBJUPD carries type
                    // name and XML; OBJEVT carries type, object id and two event fields; CALEVT
                    // carries call id, agent id, event, round-trip time and call XML.
                    string[] a = msg.Answer;
                    switch (a[0])
                    {
                        case "OBJUPD":
                            OnObjectUpdate(a[2], a[3]);
                            break;
                        case "OBJEVT":
                            TriggerObjectEvent((CcaObjectType)Enum.Parse(typeof(CcaObjectType), a[2]), long.Parse(a[3]), a[4], a[5]);
                            break;
                        case "CALEVT":
                            OnCallEvent(long.Parse(a[2]), long.Parse(a[3]), (Enums.CallEvent)Enum.Parse(typeof(Enums.CallEvent), a[4]),
                                DateTime.Parse(a[5], null, System.Globalization.DateTimeStyles.RoundtripKind), CcaObjectSerializer.DeserializeObject<StatLiveCall>(a[6]));
                            break;
                        default:
                            // Queued so that slow asynchronous handling does not hold up object
                            // and call events.
                            _asyncMessages.Add(msg);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A malformed message, such as one with too few fields or an unparsable value,
                    // is logged and the loop continues.
                    log.Error("Pushed message not handled", e);
                }
            }
        }

        /// <summary>
        /// Finishes asynchronous requests: ASYPRG (request id, percentage) sets the progress, a message with a
        /// handler in _pushHandlers goes to it, any other is the final answer of the request whose id is its
        /// third field.
        /// </summary>
        private void RunAsyncCommandThread()
        {
            _startThreadAsyncCommandEvent.Set();
            // Blocks while the queue is empty and handles messages one at a time, in the order the
            // communication thread queued them.
            foreach (SocketRequest msg in _asyncMessages.GetConsumingEnumerable())
            {
                try
                {
                    string[] a = msg.Answer;
                    long id;
                    Action<SocketRequest> handler;
                    if (a[0] == "ASYPRG")
                    {
                        // A progress message can arrive before the request is registered, so
                        // GetPendingRequest creates the entry.
                        lock (_pendingRequests)
                            GetPendingRequest(long.Parse(a[2])).Progress = int.Parse(a[3]);
                    }
                    else if (_pushHandlers.TryGetValue(a[0], out handler))
                        handler(msg);
                    else if (long.TryParse(a[2], out id))
                    {
                        PendingRequest pending;
                        lock (_pendingRequests)
                        {
                            pending = GetPendingRequest(id);
                            // The request id is dropped and an empty field appended: [X, OK, 42,
                            // a, b] becomes [X, OK, a, b, ""].
                            pending.Answer = new[] { a[0], a[1] }.Concat(a.Skip(3)).Concat(new[] { "" }).ToArray();
                            pending.Bytes = msg.Bytes;
                            pending.Progress = 100;
                            pending.DoneAt = DateTime.Now;
                            // Only entries with a DoneAt older than an hour are removed; the
                            // current one was just stamped.
                            foreach (long old in _pendingRequests.Where(p => p.Value.DoneAt < DateTime.Now.AddHours(-1)).Select(p => p.Key).ToList())
                                _pendingRequests.Remove(old);
                        }
                        // Called after the lock is released; Complete takes it again and invokes
                        // the callback outside it.
                        Complete(pending);
                    }
                    else
                        log.Warn("Unknown pushed message " + a[0]);
                }
                catch (Exception e)
                {
                    log.Error("Asynchronous answer not handled", e);
                }
            }
        }

        /// <summary>
        /// The caller must hold the lock on _pendingRequests. A missing id gets a new empty entry,
        /// so either side may arrive first.
        /// </summary>
        private PendingRequest GetPendingRequest(long id)
        {
            PendingRequest pending;
            if (!_pendingRequests.TryGetValue(id, out pending))
                _pendingRequests[id] = pending = new PendingRequest();
            return pending;
        }

        /// <summary>
        /// Both RegisterPendingRequest and the final answer call this, and only the second call
        /// delivers: it needs both Request and Answer and returns if already delivered. The answer
        /// and payload are copied onto the request before the callback runs.
        /// </summary>
        private void Complete(PendingRequest pending)
        {
            Action<SocketRequest> completed;
            lock (_pendingRequests)
            {
                if (pending.Request == null || pending.Answer == null || pending.Delivered)
                    return;
                pending.Delivered = true;
                pending.Request.Answer = pending.Answer;
                pending.Request.Bytes = pending.Bytes;
                completed = pending.Completed;
            }
            completed?.Invoke(pending.Request);
        }

        /// <summary>
        /// Registers a request sent to the server whose final answer is pushed later (name, result code, request
        /// id, fields...). completed gets req with Answer = name, result code, fields... and Bytes = the payload,
        /// on the AsyncCommandThread, or at once when the answer came first. GetCcaRequest reports on it by req.Id.
        /// </summary>
        internal void RegisterPendingRequest(SocketRequest req, Action<SocketRequest> completed)
        {
            // Once the request is stored, Complete delivers at once if the answer was already
            // pushed.
            PendingRequest pending;
            lock (_pendingRequests)
            {
                pending = GetPendingRequest(req.Id);
                pending.Request = req;
                pending.Completed = completed;
            }
            Complete(pending);
        }

        #endregion communication threads

        #region socket

        /// <summary>
        /// Sends req with its Args and the payload data (req.Bytes when null) and waits for its answer:
        /// timeout in seconds, 0 for the default, negative for the longest wait. Fills req.Answer and req.Bytes
        /// and returns the answer's result code. TOKDET carries the token type instead, so any answer is OK.
        /// </summary>
        protected ResultCode SendQuery(SocketRequest req, int timeout = 0, byte[] data = null)
        {
            // For example, 0 gives 30000 ms, -1 gives 600000 ms and 45 gives 45000 ms.
            int timeoutMs = timeout < 0 ? LongestTimeoutMs : timeout == 0 ? DefaultTimeoutMs : timeout * 1000;
            ResultCode result = _sckHndl.Send(req, timeoutMs, data ?? req.Bytes);
            // Checked before the result, so a TOKDET answer is OK whatever code the handler
            // returned.
            if (req.Answer != null && req.Answer[0] == "TOKDET")
                return ResultCode.OK;
            if (result != ResultCode.OK)
                log.Debug(req.Answer?[0] + " answered " + result);
            return result;
        }

        #endregion socket

        #region objects

        /// <summary>
        /// Reads the public Id property by reflection; a type without one causes a
        /// NullReferenceException.
        /// </summary>
        private static long IdOf(object obj)
        {
            return Convert.ToInt64(obj.GetType().GetProperty("Id").GetValue(obj));
        }

        /// <summary>
        /// The CcaObjectType value with the class's own name; Enum.Parse throws when there is none.
        /// </summary>
        private static CcaObjectType CcaTypeOf(Type objectType)
        {
            return (CcaObjectType)Enum.Parse(typeof(CcaObjectType), objectType.Name);
        }

        /// <summary>
        /// Calls the generic deserializer for a type known only at run time.
        /// </summary>
        private static object DeserializeObject(Type objectType, string xml)
        {
            return typeof(CcaObjectSerializer).GetMethod("DeserializeObject").MakeGenericMethod(objectType).Invoke(null, new object[] { xml });
        }

        /// <summary>
        /// Reads objects of a type from the server (OBJGET); ids, properties and settings narrow the answer.
        /// </summary>
        private ResultCode QueryObjects(string token, Type objectType, long[] ids, string[] properties, object settings, out List<object> objects)
        {
            objects = null;
            SocketRequest req = new SocketRequest("OBJGET")
            {
                Args = new[] { token, objectType.Name, JoinIds(ids), JoinIds(properties), settings == null ? "" : CcaObjectSerializer.SerializeObject(settings) },
                ParameterCount = new[] { 3 }
            };
            ResultCode res = SendQuery(req);
            if (res == ResultCode.OK)
            {
                // A null deserialisation result becomes an empty list, so an OK answer always
                // yields a list.
                object list = typeof(CcaObjectSerializer).GetMethod("DeserializeObjects").MakeGenericMethod(objectType).Invoke(null, new object[] { req.Answer[2], "Objects" });
                objects = list == null ? new List<object>() : ((IEnumerable)list).Cast<object>().ToList();
            }
            return res;
        }

        /// <summary>
        /// Stores an object the server sent as XML in _objects, or removes it when the XML carries Deleted="true";
        /// properties the XML leaves out keep their cached values. A changed task drops its cached working copy.
        /// Returns the object's id.
        /// </summary>
        private long ApplyObjectXml(Type objectType, string xml)
        {
            object obj = DeserializeObject(objectType, xml);
            // The XML is parsed a second time to see which property elements it actually contains.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            long id = IdOf(obj);
            object cached = _objects.FirstOrDefault(m => m.ObjectType == objectType)?.Objects.FirstOrDefault(o => IdOf(o) == id);
            // A property is copied from the cached object when it is writable and has no child
            // element of that name. Example: XML with only Id and Name keeps every other property
            // from the cached copy. Nothing is copied for an object not yet cached.
            foreach (PropertyInfo p in objectType.GetProperties().Where(p => cached != null && p.CanWrite && doc.DocumentElement[p.Name] == null))
                p.SetValue(obj, p.GetValue(cached));
            // A Deleted="true" root attribute passes null, which removes the object from the
            // cache.
            StoreObject(objectType, id, doc.DocumentElement.GetAttribute("Deleted") == "true" ? null : obj);
            return id;
        }

        private void StoreObject(Type objectType, long id, object obj)
        {
            // For task types, the working copy held in the file cache under the object's id is
            // dropped first.
            if (typeof(ContactCenter.Models.CcaObject.Task).IsAssignableFrom(objectType))
                _FileCache.RemoveCachedObject(_FileCache.GetDataTokenForString(GetWorkingCopyFileIdentifierFromMemoryObject(id)));
            lock (_objectsLock)
            {
                MemoryObject memoryObject = _objects.FirstOrDefault(m => m.ObjectType == objectType);
                if (memoryObject != null)
                {
                    // The object is edited in a copy and keeps its position when replaced; a new
                    // object is appended. A type absent from _objects is left alone.
                    List<object> objects = memoryObject.Objects.ToList();
                    int index = objects.FindIndex(o => IdOf(o) == id);
                    if (index >= 0)
                        objects.RemoveAt(index);
                    if (obj != null)
                        objects.Insert(index >= 0 ? index : objects.Count, obj);
                    memoryObject.Objects = objects;
                }
            }
        }

        private void OnObjectUpdate(string typeName, string xml)
        {
            // An unmapped type still reaches TriggerUpdate with the raw XML; only the cache step
            // is skipped.
            CcaObjectType ccaType = (CcaObjectType)Enum.Parse(typeof(CcaObjectType), typeName);
            Type objectType = null, settingsType = null;
            if (GetTypesForCcaObjectType(ccaType, ref objectType, ref settingsType))
            {
                long id = ApplyObjectXml(objectType, xml);
                // A changed restriction resets that restriction's cached state, and a changed
                // agent resets the cached authentication tokens.
                if (objectType == typeof(Restriction))
                    ResetSupervisorRestriction(id);
                else if (objectType == typeof(Agent))
                    ResetCachedAuthenticationTokens();
            }
            TriggerUpdate(ccaType, xml);
        }

        private void OnCallEvent(long callId, long agentId, Enums.CallEvent evt, DateTime time, StatLiveCall callInfo)
        {
            lock (_authenticationRuntimeData)
            {
                // Only sessions whose restriction lets them view this agent are notified. The
                // callbacks run on the communication thread while both locks are held.
                foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(s => s.HasActiveSubscriptions))
                {
                    SupervisorRestriction restriction = GetSupervisorRestriction(authObj.RestrictionId);
                    if (restriction == null || !restriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Agent, agentId))
                        continue;
                    lock (authObj.Subscriptions)
                    {
                        foreach (CallEventSubscription subscription in authObj.Subscriptions.OfType<CallEventSubscription>().Where(s => s.ConnectionValid))
                        {
                            // A null or empty AgentIds list means the subscription receives calls
                            // of every agent.
                            if (subscription.AgentIds != null && subscription.AgentIds.Count > 0 && !subscription.AgentIds.Contains(agentId))
                                continue;
                            try
                            {
                                subscription.CallbackProxy.NotifyCallEvent(subscription.ConnectionId, subscription.Id, callId, agentId, evt, time, callInfo);
                            }
                            catch (Exception e) when (e is System.ServiceModel.CommunicationException || e is TimeoutException || e is ObjectDisposedException)
                            {
                                subscription.ConnectionValid = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The objects of type T held in memory, narrowed to ids when given. False when the type is not held.
        /// </summary>
        protected bool GetTypedObjectsOnlyFromMemory<T>(long[] ids, ref List<T> objLst)
        {
            MemoryObject memoryObject = _objects.FirstOrDefault(m => m.ObjectType == typeof(T));
            if (memoryObject == null)
                return false;
            // Null or empty ids return every held object of the type.
            objLst = memoryObject.Objects.Cast<T>().Where(o => ids == null || ids.Length == 0 || ids.Contains(IdOf(o))).ToList();
            return true;
        }

        /// <summary>
        /// Objects of type T that the token's restriction lets it view. Without settings they come from memory
        /// (only the requested properties and Id filled when properties are given), else from the server.
        /// </summary>
        protected ResultCode GetTypedObjects<T>(string token, long[] ids, string[] properties, object settings, ref List<T> objLst)
        {
            checkThread();
            CcaObjectType ccaType = CcaTypeOf(typeof(T));
            SupervisorRestriction restriction;
            // The token is checked before any data is read, so an invalid token never reaches the
            // cache or the server.
            ResultCode res = GetTokenRestriction(token, out restriction);
            if (res != ResultCode.OK)
                return res;
            List<T> found = null;
            // Memory is used only without settings and when the type is held. Given properties
            // {"Name"}, each result is a new T with only Id and Name copied, which needs a
            // parameterless constructor.
            if (settings == null && GetTypedObjectsOnlyFromMemory(ids, ref found))
            {
                if (properties != null && properties.Length > 0)
                {
                    PropertyInfo[] copied = typeof(T).GetProperties().Where(p => p.CanWrite && (p.Name == "Id" || properties.Contains(p.Name))).ToArray();
                    found = found.Select(o =>
                    {
                        T part = Activator.CreateInstance<T>();
                        foreach (PropertyInfo p in copied)
                            p.SetValue(part, p.GetValue(o));
                        return part;
                    }).ToList();
                }
            }
            else
            {
                List<object> objects;
                // Reached when settings are given or memory does not hold the type; the server
                // then applies ids, properties and settings itself.
                res = QueryObjects(token, typeof(T), ids, properties, settings, out objects);
                if (res != ResultCode.OK)
                    return res;
                found = objects.Cast<T>().ToList();
            }
            // A null restriction (the service token) keeps every object; otherwise only objects
            // the restriction can view remain.
            objLst = found.Where(o => restriction == null || restriction.IsAllow(SupervisorRestriction.Option.View, ccaType, IdOf(o))).ToList();
            return ResultCode.OK;
        }

        /// <summary>
        /// The restriction of the token's supervisor; null for the service token, which may do anything.
        /// </summary>
        private ResultCode GetTokenRestriction(string token, out SupervisorRestriction restriction)
        {
            restriction = null;
            // The service token has no restriction; an unknown token gives InvalidToken, and a
            // supervisor without a restriction gives RestrictionRequired.
            if (token == _sckHndl.ServiceToken)
                return ResultCode.OK;
            AuthenticationRuntimeData auth = GetAuthenticationRuntimeData(token);
            if (auth == null)
                return ResultCode.InvalidToken;
            restriction = GetSupervisorRestriction(auth.RestrictionId);
            return restriction == null ? ResultCode.RestrictionRequired : ResultCode.OK;
        }

        /// <summary>
        /// The file behind dataToken; DownloadInProgress while it is incomplete.
        /// </summary>
        private ResultCode ReadCachedFile(string dataToken, ref byte[] data)
        {
            string message = "";
            int progress = 0;
            ResultCode res = _FileCache.DownloadFileFromCache(dataToken, ref data, ref message, ref progress);
            // An OK read below 100 percent becomes DownloadInProgress; any other code passes
            // through unchanged.
            return res == ResultCode.OK && progress != 100 ? ResultCode.DownloadInProgress : res;
        }

        /// <summary>
        /// Creates (Id 0) or updates an object with OBJSET; props names the properties to write, all when empty.
        /// The file behind dataToken goes with it as payload. objid receives the object's id.
        /// </summary>
        protected ResultCode SetObject<T>(string token, T obj, string[] props, ref long objid, string dataToken = "")
        {
            checkThread();
            CcaObjectType ccaType = CcaTypeOf(typeof(T));
            long id = IdOf(obj);
            SupervisorRestriction restriction;
            ResultCode res = GetTokenRestriction(token, out restriction);
            if (res != ResultCode.OK)
                return res;
            // A new object (Id 0) needs the right to create the type, and an existing one needs
            // Edit on its id.
            if (restriction != null && (id == 0 ? !restriction.IsAllowNew(ccaType) : !restriction.IsAllow(SupervisorRestriction.Option.Edit, ccaType, id)))
                return ResultCode.WebServiceAccessNoRightToCommand;
            byte[] data = null;
            if (!string.IsNullOrEmpty(dataToken))
            {
                // An incomplete or failed download ends the call before anything is sent.
                res = ReadCachedFile(dataToken, ref data);
                if (res != ResultCode.OK)
                    return res;
            }
            SocketRequest req = new SocketRequest("OBJSET")
            {
                Args = new[] { token, typeof(T).Name, JoinIds(props), CcaObjectSerializer.SerializeObject(obj) },
                ParameterCount = new[] { 4 }
            };
            res = SendQuery(req, data: data);
            if (res == ResultCode.OK)
            {
                // Field 2 is the id the server assigned and field 3 the server's XML of the
                // object, which goes into the cache so a new object appears under its real id.
                objid = long.Parse(req.Answer[2]);
                ApplyObjectXml(typeof(T), req.Answer[3]);
            }
            return res;
        }

        protected ResultCode DeleteTypedObject<T>(string token, long id)
        {
            checkThread();
            CcaObjectType ccaType = CcaTypeOf(typeof(T));
            SupervisorRestriction restriction;
            ResultCode res = GetTokenRestriction(token, out restriction);
            if (res != ResultCode.OK)
                return res;
            // Deleting needs the type's delete right and View, not Edit, on that id.
            if (restriction != null && (!restriction.IsAllowDelete(ccaType) || !restriction.IsAllow(SupervisorRestriction.Option.View, ccaType, id)))
                return ResultCode.WebServiceAccessNoRightToCommand;
            res = SendQuery(new SocketRequest("OBJDEL") { Args = new[] { token, typeof(T).Name, id.ToString() }, ParameterCount = new[] { 2 } });
            if (res == ResultCode.OK)
                StoreObject(typeof(T), id, null);
            return res;
        }

        #endregion objects

        #region supervisor actions and events

        protected ResultCode AddSupervisorAction(string token, int objectType, long objectId, Enums.SupervisorAction action, string details)
        {
            // The object type goes as its number and the action as its enum value.
            return SendCommand("SUPACT", token, objectType.ToString(), objectId.ToString(), ((int)action).ToString(), details);
        }

        /// <summary>
        /// Asks the server once per object type and event name to push those events (OBJEVT); the
        /// subscriptions filter the objects.
        /// </summary>
        protected void VerifyRegistrationForObjectEvents(CcaObjectType objectType, long[] objectIds, string eventName)
        {
            // objectIds is not part of the key, so one registration covers every object of the
            // type for that event.
            string key = objectType + "|" + eventName;
            // The lock is held across SendQuery, so concurrent callers for the same key wait and
            // the request goes out once. A failed request leaves the key out, and the next call
            // tries again.
            lock (_registeredObjectEvents)
            {
                if (_registeredObjectEvents.Contains(key))
                    return;
                SocketRequest req = new SocketRequest("REGEVT") { Args = new[] { _sckHndl.ServiceToken, objectType.ToString(), eventName }, ParameterCount = new[] { 2 } };
                if (SendQuery(req) == ResultCode.OK)
                    _registeredObjectEvents.Add(key);
            }
        }

        #endregion supervisor actions and events
    }
}
