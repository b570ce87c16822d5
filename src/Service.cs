/*
 * Partial WCF service class, created as a single instance that serves concurrent calls, which
 * sends CATI commands over the socket layer, lists face surveys for an agent, and pushes object
 * changes and object events to clients over duplex callback channels. Callers first register a
 * subscription, keyed by connection id and subscription id, in the runtime data tied to their
 * token. TriggerUpdate and TriggerObjectEvent then walk every runtime entry with active
 * subscriptions and call back each subscription that passes its type, id, property or event
 * filters and the supervisor view restriction. Both trigger methods take the runtime data list
 * lock before each subscription list lock, while the subscribe methods take only the subscription
 * list lock. The typed get, set and delete methods pass straight through to shared generic
 * helpers.
 */
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using ContactCenter.Models.Supervisor;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading;
using System.Timers;
using System.Xml;

namespace CcaAPI
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, Namespace = "http://localhost", AddressFilterMode = AddressFilterMode.Any)]
    public partial class Service : IAgentService, IAgentService_V1, IDuplexAgentService, IDuplexAgentService_V1, ICcaObjects, ICcaObjects_V1, IDuplexCcaObjects, IDuplexCcaObjects_V1, ICcaQuota, ICcaQuota_V1, IDuplexCcaQuota, IDuplexCcaQuota_V1, ICcaReports, ICcaReports_V1, IDuplexCcaReports, IDuplexCcaReports_V1, IService, IService_V1, IDuplexService, IDuplexService_V1
    {
        #region fields

        private Thread CommunicationThread;
        private Thread AsyncCommandThread;
        /// <summary>
        /// Incremented once per TriggerUpdate call and sent as the counter argument of every change
        /// notification that call produces, so all subscribers of one update see the same value.
        /// </summary>
        private long _updCnt;
        private Helpers.ServiceConfiguration _serviceConfig;
        private System.Threading.Timer _initTimer;
        private bool _communicationThreadsStarted;

        #endregion fields

        #region Cati calls

        public ResultCode CatiStartManualCall(string token, string number, string tag, ref long callId)
        {
            checkThread();

            // The command code and three arguments go out as one request, and the reply fields are
            // read back from the same packet object after SendQuery returns.
            SocketRequest packet = new SocketRequest("CSMNCL") {
                Args = new string[] { token, number, tag},
                ParameterCount = new int[] { 3 }
            };
            ResultCode ret = SendQuery(packet);
            // The call id is read from the third answer field only when it is non-blank; otherwise
            // the caller's value is kept. Convert.ToInt64 throws if the text is not a long.
            if (!string.IsNullOrWhiteSpace(packet.Answer[2]))
                callId = Convert.ToInt64(packet.Answer[2]);
            return ret;
        }

        public ResultCode CatiEndTask(string token, long callId, CallResult callResult, short callSubResult, Dictionary<string, string> fields)
        {
            checkThread();

            // Each entry of fields is copied into a PropertyList, whose string form is sent as the
            // fifth argument. A null dictionary throws here before anything is sent.
            PropertyList propList = new PropertyList();
            foreach (var pair in fields)
                propList[pair.Key] = pair.Value;
            SocketRequest packet = new SocketRequest("CENDTK")
            {
                Args = new string[] { token, callId.ToString(), ((int)callResult).ToString(), callSubResult.ToString(), propList.ToString() },
                ParameterCount = new int[] { 2 }
            };
            return SendQuery(packet);
        }
        #endregion Cati calls

        public ResultCode GetFaceSurveys(string token, out IEnumerable<ClientFaceSurveyTask> surveys)
        {
            surveys = null;
            // The caller must hold a valid token and be logged into module 2, otherwise no lookup
            // is done and surveys stays null.
            AuthenticationRuntimeData authData = this.GetAuthenticationRuntimeData(token);
            if (authData == null) return ResultCode.InvalidToken;
            if (authData.ModuleId != 2) return ResultCode.InvalidAction;
            // Survey tasks come from the first cached object wrapper whose type is SurveyTask. If
            // none is cached, the result is NotFound.
            var surveyTasksWrapper = _objects.FirstOrDefault(o => o.ObjectType == typeof(SurveyTask));
            if (surveyTasksWrapper == null) return ResultCode.NotFound;
            IEnumerable<SurveyTask> surveyTasks = surveyTasksWrapper.Objects.Cast<SurveyTask>();

            List<ClientFaceSurveyTask> clientSurveyTasks = new List<ClientFaceSurveyTask>();
            List<CapiGroup> capiGroups = new List<CapiGroup>();
            // The groups are fetched with the service's own token and with memberships included,
            // so the membership filter below has data to work on. The caller's token is used only
            // for the checks above.
            ResultCode ret = GetCapiGroups(_sckHndl.ServiceToken, new long[] { }, new string[] { }, new CapiGroupSettings() { CapiMemberships = true }, ref capiGroups);
            if (ret != ResultCode.Ok) return ret;
            // Only groups that list the calling agent as a member are kept. An agent with no
            // membership gets an empty list and Ok.
            capiGroups = capiGroups.Where(group => group.CapiMemberships.Any(membership => membership.AgentId == authData.AgentId)).ToList();
            foreach (var surveyTask in surveyTasks)
            {
                // This filter is stored unevaluated and is re-run each time the task's CapiGroups
                // is enumerated.
                var matchSurveyCapiGroups = capiGroups.Where(group => group.SurveyId == surveyTask.Id);
                if (matchSurveyCapiGroups.Any())
                {
                    QuotaObject quotaObj;
                    // A failed quota load aborts the whole call. Tasks already built are dropped
                    // and surveys stays null.
                    ret = GetQuotaFactory(_sckHndl.ServiceToken, surveyTask.Id, out quotaObj, QuotaEditType.none, 0, true);
                    if (ret != ResultCode.Ok) return ret;
                    CcaAPI.Models.Survey survey = new CcaAPI.Models.Survey(quotaObj.Quota.Survey);
                    // The core context is set to the survey's default language before the quota
                    // model is built with it.
                    AskiaCore.IContext context = AskiaCore.ContextFactory.Create();
                    context.LanguageId = survey.DefaultLanguageId;
                    var lastRevision = quotaObj.Quota.Survey.Revisions.LastOrDefault();
                    // The checksum is a CRC32 over the survey data held by the quota object.
                    Crc32 crc32 = new Crc32();
                    crc32.ComputeHash(quotaObj.Survey);
                    // NewSeed is one past the rotation seed of the survey's last question. For
                    // example, a last seed of 41 gives 42.
                    clientSurveyTasks.Add(new ClientFaceSurveyTask()
                    {
                        Survey = survey,
                        SurveyTask = surveyTask,
                        CapiGroups = matchSurveyCapiGroups,
                        Quota = new CcaAPI.Models.Quota(quotaObj.Quota, context),
                        RevisionDate = lastRevision.UpdatedAt,
                        RevisionId = lastRevision.Id,
                        Checksum = crc32.CrcValue,
                        NewSeed = survey.Questions.Last().RotationSeed +1
                    });
                }
            }
            // Only tasks with at least one matching group reach the list.
            surveys = clientSurveyTasks;
            return ResultCode.Ok;
        }
        #region methods

        #region protected bool _ccaCallEventsEnabled

        protected bool _ccaCallEventsEnabled;

        #endregion protected bool _ccaCallEventsEnabled

        #region methods for object updates and events

        #region ResultCode SubscribeToObjectUpdateNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string[] properties)

        /// <summary>
        /// Creates or refreshes the change subscription for this connection and subscription id.
        /// Calling it again with the same key keeps one entry and replaces its filters and callback
        /// channel.
        /// </summary>
        public ResultCode SubscribeToObjectUpdateNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string[] properties)
        {
            AuthenticationRuntimeData authenticationData = this.GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;

            lock (authenticationData.Subscriptions)
            {
                // SingleOrDefault relies on this method adding at most one update subscription per
                // key.
                ObjectUpdateSubscription subscription = authenticationData.Subscriptions.OfType<ObjectUpdateSubscription>().Where(s => s.ConnectionId == connectionId && s.Id == subscriptionId).SingleOrDefault();
                if (subscription == null)
                {
                    subscription = new ObjectUpdateSubscription() { ConnectionId = connectionId, Id = subscriptionId };
                    authenticationData.Subscriptions.Add(subscription);
                }
                subscription.ConnectionValid = true;
                // The callback channel is taken from the current operation context, so this must
                // run inside a call made over a duplex channel.
                subscription.ObjectsCallbackProxy = OperationContext.Current.GetCallbackChannel<ICcaObjectsCallback>();
                // A null id or property list is stored as null, and TriggerUpdate treats null or
                // empty as no filter.
                subscription.Ids = objectIds != null ? objectIds.ToList() : null;
                subscription.Properties = properties != null ? properties.ToList() : null;
                subscription.ObjectType = objectType;
            }
            return ResultCode.Ok;

        }
        #endregion ResultCode SubscribeToObjectUpdateNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string[] properties)

        #region ResultCode UnsubscribeFromObjectUpdateNotifications(string token, string connectionId, string subscriptionId)

        /// <summary>
        /// Returns Ok whether or not a matching subscription existed. Only a bad token gives an
        /// error.
        /// </summary>
        public ResultCode UnsubscribeFromObjectUpdateNotifications(string token, string connectionId, string subscriptionId)
        {
            AuthenticationRuntimeData authenticationData = this.GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;
            lock (authenticationData.Subscriptions)
            {
                // Only an update subscription with the key is removed; an event subscription
                // may carry the same key.
                var subscription = authenticationData.Subscriptions.OfType<ObjectUpdateSubscription>().Where(s => s.ConnectionId == connectionId && s.Id == subscriptionId).SingleOrDefault();
                if (subscription != null)
                {
                    subscription.ConnectionValid = false;
                    authenticationData.Subscriptions.Remove(subscription);
                }
            }
            return ResultCode.Ok;
        }
        #endregion ResultCode UnsubscribeFromObjectUpdateNotifications(string token, string connectionId, string subscriptionId)

        #region void TriggerUpdate(CcaObjectType objectType, string objectXml, long rcpt)

        /// <summary>
        /// Turns an object's XML into a JSON payload that holds only the fields present in that
        /// XML. It then sends the payload to every valid change subscription whose filters and
        /// supervisor restriction accept the object.
        /// </summary>
        public void TriggerUpdate(CcaObjectType objectType, string objectXml, long rcpt = -99L)
        {
            _updCnt++;
            //evaluate XML and optimize progress accordingly
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(objectXml);

            // The CLR type is looked up by the enum name, first in ContactCenter.Models.CcaObject
            // in the CcaSocketBase assembly, then in CcaAPI.Models.
            Type objectTypeObject = Type.GetType("ContactCenter.Models.CcaObject." + objectType.ToString() + ", CcaSocketBase");
            if (objectTypeObject == null) objectTypeObject = Type.GetType("CcaAPI.Models." + objectType.ToString());

            // The generic DeserializeObject is called by reflection for the resolved type. If that
            // yields null, the XML is read again as a BaseCcaObject.
            object tempObject = typeof(CcaObjectSerializer).GetMethod("DeserializeObject").MakeGenericMethod(new Type[] { objectTypeObject }).Invoke(null, new object[] { objectXml });
            if (tempObject == null) tempObject = CcaObjectSerializer.DeserializeObject<BaseCcaObject>(objectXml);

            string jsonResponse = JsonConvert.SerializeObject(tempObject);

            // Property names that begin with @ lose that sign, together with the brace or comma
            // just before the quote.
            jsonResponse = jsonResponse.Replace("{\"@", "\"");
            jsonResponse = jsonResponse.Replace(",\"@", "\"");

            // Collects a slash path for every node and attribute under the root, attributes before
            // children. For example, <Agent Id="5"><Name>x</Name></Agent> yields "", "/Id",
            // "/Name" and "/Name/#text".
            List<string> lstXPathAllNodes = new List<string>();
            Action<XmlNode, string> fctProcessXmlNode = null;
            fctProcessXmlNode = new Action<XmlNode, string>(delegate (XmlNode node, string path) {
                lstXPathAllNodes.Add(path);
                if ((node.Attributes != null))
                {
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        lstXPathAllNodes.Add((path + ("/" + att.Name)));
                    }
                }
                if ((node.ChildNodes != null))
                {
                    foreach (XmlNode cnode in node.ChildNodes)
                    {
                        // Call this function recursively to process all child nodes
                        fctProcessXmlNode(cnode, (path + ("/" + cnode.Name)));
                    }
                }
            });
            // Process root node (process children recursively)
            fctProcessXmlNode(doc.DocumentElement, "");
            // Erase root node asstring, it isn't relevant to json object
            lstXPathAllNodes.RemoveAt(0);
            // Only top-level JSON properties are checked against the XML paths. Any property with
            // no matching attribute or child element is dropped, so the payload carries just the
            // fields sent.
            JObject jsonobject = JObject.Parse(jsonResponse);
            Action<JObject, string> processJson = new Action<JObject, string>(delegate (JObject node, string path)
            {
                // iterate with all properties of current node
                // Determine type of current json node
                if ((node.Type == JTokenType.Object))
                {
                    // Reverse buffers the property list, so removing properties inside the loop
                    // does not disturb the enumeration.
                    foreach (var jprop in node.Children<JProperty>().Reverse())
                    {
                        string sXPath = (path + ("/" + jprop.Name));
                        // search for match with one of xml path
                        if (!lstXPathAllNodes.Contains(sXPath))
                        {
                            // It's a json node that must be removed
                            node.Remove(jprop.Name);
                        }
                    }
                }
            });
            // Process root node
            processJson(jsonobject, "");

            // A Deleted="true" attribute on the root is passed on as a boolean Deleted flag.
            XmlAttribute deletedProperty = doc.DocumentElement.Attributes["Deleted"];
            if ((deletedProperty != null) && (deletedProperty.Value == "true"))
            {
                jsonobject["Deleted"] = true;
            }
            // The payload is wrapped under the type name, as in {"Agent": {...}}.
            JObject j = new JObject();
            j.Add(objectType.ToString(), jsonobject);
            jsonResponse = j.ToString();

            // If Id is missing or not an int, id stays 0 for the id and restriction checks.
            int id = 0;
            int.TryParse((string)jsonobject["Id"], out id);

            // The runtime list lock is taken before each subscription list lock. Callbacks run
            // while both locks are held.
            lock (_authenticationRuntimeData)
            {

                foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(s => s.HasActiveSubscriptions))
                {
                    lock (authObj.Subscriptions)
                    {
                        foreach (var subscription in authObj.Subscriptions.OfType<ObjectUpdateSubscription>().Where(s => s.ConnectionValid))
                        {
                            bool isValid = true;
                            if (subscription.ObjectType == objectType || subscription.ObjectType == CcaObjectType.all)
                            {
                                // With a property filter, at least one top-level payload property
                                // must be named in it. For example, a filter of Name and State
                                // passes a payload that has only State.
                                if (subscription.Properties != null && subscription.Properties.Count() > 0)
                                { //do we have to check properties for update
                                    bool hasPropValue = false;
                                    foreach (var node in jsonobject.Children())
                                        if (node is JProperty)
                                        {
                                            JProperty p = node as JProperty;
                                            if (subscription.Properties.Contains(p.Name)) hasPropValue = true;
                                        }
                                    if (!hasPropValue) isValid = false;
                                }

                                // With an id filter, the object's id must be in it.
                                if (subscription.Ids != null && subscription.Ids.Count() > 0
                                    && isValid && !subscription.Ids.Contains(id))
                                    isValid = false;

                                // The token's supervisor restriction must exist and allow View of
                                // this type and id. Otherwise the subscription gets nothing.
                                SupervisorRestriction restriction = GetSupervisorRestriction(authObj.RestrictionId);
                                if (restriction == null)
                                    isValid = false;
                                else if (!restriction.IsAllow(SupervisorRestriction.Option.View, objectType, id))
                                    isValid = false;
                            }
                            else isValid = false;
                            if (isValid)
                                try
                                {
                                    // An aborted or disposed channel or a timeout marks the subscription
                                    // invalid, so later updates skip it. It stays in the list
                                    // until unsubscribed.
                                    subscription.ObjectsCallbackProxy.NotifyObjectChanges(_updCnt, subscription.ConnectionId, subscription.Id, jsonResponse);
                                }
                                catch (System.ServiceModel.CommunicationObjectAbortedException)
                                { subscription.ConnectionValid = false; }
                                catch (System.TimeoutException)
                                { subscription.ConnectionValid = false; }
                                catch (System.ObjectDisposedException)
                                { subscription.ConnectionValid = false; }
                        }
                    }
                }
            }

        }

        #endregion void TriggerUpdate(CcaObjectType objectType, string objectXml, long rcpt)

        #region ResultCode SubscribeToObjectEventNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string eventName)

        /// <summary>
        /// Registers an event subscription for one event name. Unknown event names and a type of
        /// all combined with specific ids are rejected before anything is stored.
        /// </summary>
        public ResultCode SubscribeToObjectEventNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string eventName)
        {
            AuthenticationRuntimeData authenticationData = this.GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;
            if (!knownEvents.Contains(eventName)) return ResultCode.InvalidEvent;
            // The null-conditional makes a null id list count as empty, so all with null ids is
            // accepted.
            if (objectType == CcaObjectType.all && objectIds?.Length > 0) return ResultCode.InvalidObjectsList;
            lock (authenticationData.Subscriptions)
            {
                ObjectEventSubscription subscription = authenticationData.Subscriptions.OfType<ObjectEventSubscription>()
                    .Where(s => s.ConnectionId == connectionId && s.Id == subscriptionId).SingleOrDefault();
                // The event name is set only when the subscription is created. Re-subscribing with
                // the same key keeps the first event name and refreshes the type, ids and callback
                // channel.
                if (subscription == null)
                {
                    subscription = new ObjectEventSubscription() {Id = subscriptionId, ConnectionId = connectionId};
                    subscription.Event = eventName;
                    authenticationData.Subscriptions.Add(subscription);
                }
                subscription.ConnectionValid = true;
                subscription.ObjectsCallbackProxy = OperationContext.Current.GetCallbackChannel<ICcaObjectsCallback>();
                subscription.ObjectType = objectType;
                subscription.Ids = objectIds != null ? objectIds.ToList() : null;
            }
            // Called after the subscription lock is released, with the same type, ids and event
            // name.
            VerifyRegistrationForObjectEvents(objectType, objectIds, eventName);
            return ResultCode.Ok;

        }
        #endregion ResultCode SubscribeToObjectEventNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string eventName)

        #region ResultCode UnsubscribeFromObjectEventNotifications(string token, string connectionId, string subscriptionId)

        /// <summary>
        /// Mirrors the update unsubscribe: only an event subscription with this key is flagged
        /// invalid and removed, and the result is Ok even if none matched.
        /// </summary>
        public ResultCode UnsubscribeFromObjectEventNotifications(string token, string connectionId, string subscriptionId)
        {
            AuthenticationRuntimeData authenticationData = this.GetAuthenticationRuntimeData(token);
            if (authenticationData == null) return ResultCode.InvalidToken;
            lock (authenticationData.Subscriptions)
            {
                var subscription = authenticationData.Subscriptions.OfType<ObjectEventSubscription>().Where(s => s.ConnectionId == connectionId && s.Id == subscriptionId).SingleOrDefault();
                if (subscription != null)
                {
                    subscription.ConnectionValid = false;
                    authenticationData.Subscriptions.Remove(subscription);
                }
            }
            return ResultCode.Ok;
        }
        #endregion ResultCode UnsubscribeFromObjectEventNotifications(string token, string connectionId, string subscriptionId)

        #region void TriggerObjectEvent(CcaObjectType objectType, long objectId, string eventName, string eventData)

        /// <summary>
        /// Sends an event to each valid event subscription that has the same event name, a matching
        /// type or all, and an empty id list or one containing objectId. Channel failures mark the
        /// subscription invalid as in TriggerUpdate.
        /// </summary>
        public void TriggerObjectEvent(CcaObjectType objectType, long objectId, string eventName, string eventData)
        {
            lock (_authenticationRuntimeData)
            {
                foreach (var authObj in _authenticationRuntimeData.Where(s => s.HasActiveSubscriptions))
                {
                    // The restriction is checked once per token entry. Entries without a
                    // restriction, or without View rights for this object, are skipped whole.
                    SupervisorRestriction restriction = GetSupervisorRestriction(authObj.RestrictionId);
                    if (restriction == null || !restriction.IsAllow(SupervisorRestriction.Option.View, objectType, objectId)) continue;
                    lock (authObj.Subscriptions)
                    {
                        foreach (var subscription in authObj.Subscriptions.OfType<ObjectEventSubscription>().Where(s => s.ConnectionValid))
                        {
                            if (subscription.Event != eventName) continue;
                            {
                                if (subscription.ObjectType == objectType || subscription.ObjectType == CcaObjectType.all)
                                {
                                    // A null or empty id list matches every object of the type.
                                    if ((subscription.Ids == null || subscription.Ids.Count()<=0 || subscription.Ids.Contains(objectId)))
                                        try
                                        { subscription.ObjectsCallbackProxy.NotifyObjectEvent(subscription.ConnectionId, subscription.Id, objectType, objectId, eventName, eventData); }
                                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                                        { subscription.ConnectionValid = false; }
                                        catch (System.TimeoutException)
                                        { subscription.ConnectionValid = false; }
                                        catch (System.ObjectDisposedException)
                                        { subscription.ConnectionValid = false; }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion void TriggerObjectEvent(CcaObjectType objectType, long objectId, string eventName, string eventData)

        #endregion methods for object updates and events

        #region ResultCode GetObjectList(string token, ref List<EnumDefinition> objLst)
        /// <summary>
        /// Lists every CcaObjectType member as a name and integer value pair. The token is not
        /// checked.
        /// </summary>
        public ResultCode GetObjectList(string token, ref List<EnumDefinition> objLst)
        {
            objLst = new List<EnumDefinition>();
            foreach (CcaObjectType ty in System.Enum.GetValues(typeof(CcaObjectType)))
            {
                objLst.Add(new EnumDefinition
                {
                    Name = System.Enum.GetName(typeof(CcaObjectType), ty),
                    Value = (int) ty
                });
            }
            return ResultCode.Ok;
        }
        #endregion ResultCode GetObjectList(string token, ref List<EnumDefinition> objLst)

        #region GeneralSettings
        /// <summary>
        /// These typed get and set methods pass their arguments unchanged to the shared generic
        /// helpers, with an empty last argument on every set.
        /// </summary>
        public ResultCode GetGeneralSettings(string token, long[] ids, string[] properties, GeneralSettingSettings settings, ref List<GeneralSetting> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetGeneralSetting(string token, GeneralSetting obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }

        #endregion GeneralSettings

        #region Agents
        public ResultCode GetAgents(string token, long[] ids, string[] properties, AgentSettings settings, ref List<ContactCenter.Models.CcaObject.Agent> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetAgent(string token, ContactCenter.Models.CcaObject.Agent obj, string[] props, ref long objid)
        {
            // A non-empty UserName overwrites Name on the object, so the two fields are kept
            // equal.
            if (!string.IsNullOrEmpty(obj.UserName))
                obj.Name = obj.UserName; //if username is set, update name attribute also, to preserve both properties' alignment
            // For a partial update that names UserName but not Name, Name is appended so both are
            // written. For example, {"UserName"} becomes {"UserName","Name"}, and a null list is
            // left as is.
            if (!string.IsNullOrEmpty(obj.UserName) && props != null && props.Contains("UserName") && !props.Contains("Name"))
                props = props.Concat(new[] { "Name" }).ToArray();
            return SetObject(token, obj, props, ref objid, "");
        }

        /// <summary>
        /// Deletes go through the generic helper, with the model type chosen by the type argument.
        /// </summary>
        public ResultCode DeleteAgent(string token, long id)
        {
            return DeleteTypedObject<ContactCenter.Models.CcaObject.Agent>(token, id);
        }

        #endregion Agents

        #region CapiGroups
        /// <summary>
        /// GetFaceSurveys also calls this with the service token and CapiMemberships enabled to
        /// find an agent's groups.
        /// </summary>
        public ResultCode GetCapiGroups(string token, long[] ids, string[] properties, CapiGroupSettings settings, ref List<CapiGroup> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetCapiGroup(string token, CapiGroup obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }
        
        public ResultCode DeleteCapiGroup(string token, long id)
        {
            return DeleteTypedObject<CapiGroup>(token, id);
        }

        #endregion CapiGroups

        #region CodingGroups
        public ResultCode GetCodingGroups(string token, long[] ids, string[] properties, CodingGroupSettings settings, ref List<CodingGroup> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetCodingGroup(string token, CodingGroup obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteCodingGroup(string token, long id)
        {
            return DeleteTypedObject<CodingGroup>(token, id);
        }

        #endregion CodingGroups

        #region InboundGroups
        /// <summary>
        /// The inbound, outbound and coding group methods follow the same pattern as the CAPI group
        /// methods: get, set and delete through the shared helpers.
        /// </summary>
        public ResultCode GetInboundGroups(string token, long[] ids, string[] properties, InboundGroupSettings settings, ref List<InboundGroup> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetInboundGroup(string token, InboundGroup obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteInboundGroup(string token, long id)
        {
            return DeleteTypedObject<InboundGroup>(token, id);
        }

        #endregion InboundGroups

        #region OutboundGroups
        public ResultCode GetOutboundGroups(string token, long[] ids, string[] properties, OutboundGroupSettings settings, ref List<OutboundGroup> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetOutboundGroup(string token, OutboundGroup obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }
        
        public ResultCode DeleteOutboundGroup(string token, long id)
        {
            return DeleteTypedObject<OutboundGroup>(token, id);
        }

        #endregion OutboundGroups
        #endregion methods
    }
}
