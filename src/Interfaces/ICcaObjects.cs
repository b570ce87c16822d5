/*
 * Declares the object-management contracts: version 1 carries the permission queries, task content
 * access, get, set and delete operations per object type, and recordings, and its duplex variant
 * adds subscriptions. The unversioned ICcaObjects and IDuplexCcaObjects add no operations and
 * inherit everything from version 1. Each operation takes the caller's token first, and all but
 * GetWorkingCopy report their outcome as a ResultCode, returning data through ref or out
 * parameters. The host serves the plain contracts over BasicHttpBinding and the duplex ones over
 * NetTcpBinding, each at an address of its own.
 */
using System.Collections.Generic;
using System.ServiceModel;
using CcaAPI.Helpers;
using CcaAPI.Models;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using ContactCenter.Models.Supervisor;

namespace CcaAPI.Interfaces
{
    #region version 1.0

    /// <summary>
    /// Has no CallbackContract, so the host serves it over HTTP; an operation added here is carried
    /// by every contract below, since all derive from it.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaObjects_V1
    {
        /// <summary>
        /// objLst is ref, so WCF serializes whatever list the caller passes into the request as
        /// well as into the reply; every list-returning operation in this contract follows this
        /// pattern.
        /// </summary>
        [OperationContract]
        ResultCode GetObjectList(string token, ref List<EnumDefinition> objLst);

        #region Permissions
        /// <summary>
        /// The permission queries share one shape: the object type or option to check goes in, and
        /// the flag returns through the ref bool, whose incoming value is also sent with the
        /// request.
        /// </summary>
        [OperationContract]
        ResultCode GetAllowCreateObject(string token, CcaObjectType objectType, ref bool allowed);
        [OperationContract]
        ResultCode GetAllowDeleteObject(string token, CcaObjectType objectType, ref bool allowed);
        [OperationContract]
        ResultCode GetAllowViewDefault(string token, CcaObjectType objectType, ref bool allowed);
        [OperationContract]
        ResultCode GetAllowEditDefault(string token, CcaObjectType objectType, ref bool allowed);
        /// <summary>
        /// The only permission query tied to one object: objectId names it within objectType, and
        /// option picks the SupervisorRestriction.Option checked for it.
        /// </summary>
        [OperationContract]
        ResultCode GetAllowForObject(string token, CcaObjectType objectType, long objectId, SupervisorRestriction.Option option, ref bool allowed);
        /// <summary>
        /// Checks a SupervisorRestriction.GeneralOption with no object type or id.
        /// </summary>
        [OperationContract]
        ResultCode GetAllowedGeneral(string token, SupervisorRestriction.GeneralOption option, ref bool allowed);
        /// <summary>
        /// Reports through value rather than allowed, for a SupervisorRestriction.Environment.
        /// </summary>
        [OperationContract]
        ResultCode GetEnvironmentEnabled(string token, SupervisorRestriction.Environment environment, ref bool value);
        #endregion

        #region Task content
        /// <summary>
        /// Unlike every other operation here it returns a string instead of a ResultCode, names its
        /// token apiToken, and takes the object type as a plain int rather than CcaObjectType.
        /// </summary>
        [OperationContract]
        string GetWorkingCopy(string apiToken, int objtype, long taskId);
        /// <summary>
        /// xml is an out parameter, so unlike the ref lists nothing from the caller travels with
        /// the request; taskId is a long here.
        /// </summary>
        [OperationContract]
        ResultCode GetSurveyTaskSurveyXml(string token, long taskId, out string xml);
        /// <summary>
        /// taskId is an int in this operation and the next, so only ids within int range can be
        /// passed, while GetSurveyTaskSurveyXml takes a long.
        /// </summary>
        [OperationContract]
        ResultCode GetSurveyTaskResources(string token, int taskId, out IEnumerable<ResourceInformation> resources);
        /// <summary>
        /// Returns only a data token as a string, not the resource's bytes.
        /// </summary>
        [OperationContract]
        ResultCode GetSurveyTaskResource(string token, int taskId, int resourceId, out string dataToken);
        #endregion

        #region Objects
        /// <summary>
        /// Every GetX from here on takes an array of ids, an array of property names and a settings
        /// object of its own type, and fills the ref list; every SetX takes the object, the
        /// property names in props and a ref objid through which an id can come back.
        /// </summary>
        [OperationContract]
        ResultCode GetGeneralSettings(string token, long[] ids, string[] properties, GeneralSettingSettings settings, ref List<GeneralSetting> objLst);
        /// <summary>
        /// GeneralSetting has no Delete operation in this contract.
        /// </summary>
        [OperationContract]
        ResultCode SetGeneralSetting(string token, GeneralSetting obj, string[] props, ref long objid);

        [OperationContract]
        ResultCode GetAgents(string token, long[] ids, string[] properties, AgentSettings settings, ref List<Agent> objLst);
        [OperationContract]
        ResultCode SetAgent(string token, Agent obj, string[] props, ref long objid);
        /// <summary>
        /// Each DeleteX takes only the token and a single id; the outcome comes back only as the
        /// ResultCode.
        /// </summary>
        [OperationContract]
        ResultCode DeleteAgent(string token, long id);

        [OperationContract]
        ResultCode GetCapiGroups(string token, long[] ids, string[] properties, CapiGroupSettings settings, ref List<CapiGroup> objLst);
        [OperationContract]
        ResultCode SetCapiGroup(string token, CapiGroup obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteCapiGroup(string token, long id);

        [OperationContract]
        ResultCode GetCodingGroups(string token, long[] ids, string[] properties, CodingGroupSettings settings, ref List<CodingGroup> objLst);
        [OperationContract]
        ResultCode SetCodingGroup(string token, CodingGroup obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteCodingGroup(string token, long id);

        [OperationContract]
        ResultCode GetInboundGroups(string token, long[] ids, string[] properties, InboundGroupSettings settings, ref List<InboundGroup> objLst);
        [OperationContract]
        ResultCode SetInboundGroup(string token, InboundGroup obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteInboundGroup(string token, long id);

        [OperationContract]
        ResultCode GetOutboundGroups(string token, long[] ids, string[] properties, OutboundGroupSettings settings, ref List<OutboundGroup> objLst);
        [OperationContract]
        ResultCode SetOutboundGroup(string token, OutboundGroup obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteOutboundGroup(string token, long id);

        [OperationContract]
        ResultCode GetCTScriptTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<CTScriptTask> objLst);
        /// <summary>
        /// The three task setters end with a dataToken defaulting to empty; that default applies
        /// only to callers compiled against this interface, while over WCF the parameter is always
        /// part of the message.
        /// </summary>
        [OperationContract]
        ResultCode SetCTScriptTask(string token, CTScriptTask obj, string[] props, ref long objid, string dataToken = "");
        [OperationContract]
        ResultCode DeleteCTScriptTask(string token, long id);

        [OperationContract]
        ResultCode GetVBScriptTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<VBScriptTask> objLst);
        [OperationContract]
        ResultCode SetVBScriptTask(string token, VBScriptTask obj, string[] props, ref long objid, string dataToken = "");
        [OperationContract]
        ResultCode DeleteVBScriptTask(string token, long id);

        [OperationContract]
        ResultCode GetSurveyTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<SurveyTask> objLst);
        [OperationContract]
        ResultCode SetSurveyTask(string token, SurveyTask obj, string[] props, ref long objid, string dataToken = "");
        [OperationContract]
        ResultCode DeleteSurveyTask(string token, long id);

        [OperationContract]
        ResultCode GetEmailBoxes(string token, long[] ids, string[] properties, EmailBoxSettings settings, ref List<EmailBox> objLst);
        [OperationContract]
        ResultCode SetEmailBox(string token, EmailBox obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteEmailBox(string token, long id);

        [OperationContract]
        ResultCode GetInboundNumbers(string token, long[] ids, string[] properties, InboundNumberSettings settings, ref List<InboundNumber> objLst);
        [OperationContract]
        ResultCode SetInboundNumber(string token, InboundNumber obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteInboundNumber(string token, long id);

        [OperationContract]
        ResultCode GetLists(string token, long[] ids, string[] properties, ListSettings settings, ref List<ContactCenter.Models.CcaObject.List> objLst);
        [OperationContract]
        ResultCode SetList(string token, ContactCenter.Models.CcaObject.List obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteList(string token, long id);

        /// <summary>
        /// Locations can only be read: this contract has no SetLocation or DeleteLocation.
        /// </summary>
        [OperationContract]
        ResultCode GetLocations(string token, long[] ids, string[] properties, LocationSettings settings, ref List<Location> objLst);

        [OperationContract]
        ResultCode GetPauses(string token, long[] ids, string[] properties, PauseSettings settings, ref List<Pause> objLst);
        [OperationContract]
        ResultCode SetPause(string token, Pause obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeletePause(string token, long id);

        [OperationContract]
        ResultCode GetModules(string token, long[] ids, string[] properties, ModuleSettings settings, ref List<Module> objLst);
        [OperationContract]
        ResultCode SetModule(string token, Module obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteModule(string token, long id);

        [OperationContract]
        ResultCode GetDatabaseConnectionConfigurations(string token, long[] ids, string[] properties, DatabaseConnectionConfigurationSettings settings, ref List<DatabaseConnectionConfiguration> objLst);
        [OperationContract]
        ResultCode SetDatabaseConnectionConfiguration(string token, DatabaseConnectionConfiguration obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteDatabaseConnectionConfiguration(string token, long id);

        /// <summary>
        /// IVR projects can be read and set, but this contract has no DeleteIVRProject.
        /// </summary>
        [OperationContract]
        ResultCode GetIVRProjects(string token, long[] ids, string[] properties, IVRProjectSettings settings, ref List<IVRProject> objLst);
        [OperationContract]
        ResultCode SetIVRProject(string token, IVRProject obj, string[] props, ref long objid);

        [OperationContract]
        ResultCode GetRestrictions(string token, long[] ids, string[] properties, RestrictionSettings settings, ref List<Restriction> objLst);
        [OperationContract]
        ResultCode SetRestriction(string token, Restriction obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteRestriction(string token, long id);

        [OperationContract]
        ResultCode GetRoutes(string token, long[] ids, string[] properties, RouteSettings settings, ref List<Route> objLst);
        [OperationContract]
        ResultCode SetRoute(string token, Route obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteRoute(string token, long id);

        [OperationContract]
        ResultCode GetSkills(string token, long[] ids, string[] properties, SkillSettings settings, ref List<Skill> objLst);
        [OperationContract]
        ResultCode SetSkill(string token, Skill obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteSkill(string token, long id);

        [OperationContract]
        ResultCode GetSlas(string token, long[] ids, string[] properties, SLASettings settings, ref List<Sla> objLst);
        [OperationContract]
        ResultCode SetSla(string token, Sla obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteSla(string token, long id);

        [OperationContract]
        ResultCode GetWebs(string token, long[] ids, string[] properties, WebSettings settings, ref List<Web> objLst);
        [OperationContract]
        ResultCode SetWeb(string token, Web obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteWeb(string token, long id);

        [OperationContract]
        ResultCode GetWebConnections(string token, long[] ids, string[] properties, WebConnectionSettings settings, ref List<WebConnection> objLst);
        /// <summary>
        /// Web connections likewise have no Delete operation here.
        /// </summary>
        [OperationContract]
        ResultCode SetWebConnection(string token, WebConnection obj, string[] props, ref long objid);

        [OperationContract]
        ResultCode GetListJobEmails(string token, long[] ids, string[] properties, ListJobEmailSettings settings, ref List<ListJobEmail> objLst);
        [OperationContract]
        ResultCode SetListJobEmail(string token, ListJobEmail obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteListJobEmail(string token, long id);

        [OperationContract]
        ResultCode GetListJobUpdateDatas(string token, long[] ids, string[] properties, ListJobUpdateDataSettings settings, ref List<ListJobUpdateData> objLst);
        [OperationContract]
        ResultCode SetListJobUpdateData(string token, ListJobUpdateData obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteListJobUpdateData(string token, long id);

        [OperationContract]
        ResultCode GetListJobSwitchContactModes(string token, long[] ids, string[] properties, ListJobSwitchContactModeSettings settings, ref List<ListJobSwitchContactMode> objLst);
        [OperationContract]
        ResultCode SetListJobSwitchContactMode(string token, ListJobSwitchContactMode obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteListJobSwitchContactMode(string token, long id);

        [OperationContract]
        ResultCode GetSpeechJobs(string token, long[] ids, string[] properties, SpeechJobSettings settings, ref List<SpeechJob> objLst);
        [OperationContract]
        ResultCode SetSpeechJob(string token, SpeechJob obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteSpeechJob(string token, long id);

        [OperationContract]
        ResultCode GetJobLinks(string token, long[] ids, string[] properties, JobLinkSettings settings, ref List<JobLink> objLst);
        [OperationContract]
        ResultCode SetJobLink(string token, JobLink obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteJobLink(string token, long id);

        /// <summary>
        /// Speech job links are filtered with the same JobLinkSettings type as GetJobLinks.
        /// </summary>
        [OperationContract]
        ResultCode GetSpeechJobLinks(string token, long[] ids, string[] properties, JobLinkSettings settings, ref List<SpeechJobLink> objLst);
        [OperationContract]
        ResultCode SetSpeechJobLink(string token, SpeechJobLink obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteSpeechJobLink(string token, long id);

        [OperationContract]
        ResultCode GetJobSchedules(string token, long[] ids, string[] properties, JobScheduleSettings settings, ref List<JobSchedule> objLst);
        [OperationContract]
        ResultCode SetJobSchedule(string token, JobSchedule obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteJobSchedule(string token, long id);

        [OperationContract]
        ResultCode GetSpeechKeywordGroups(string token, long[] ids, string[] properties, SpeechKeywordGroupSettings settings, ref List<SpeechKeywordGroup> objLst);
        [OperationContract]
        ResultCode SetSpeechKeywordGroup(string token, SpeechKeywordGroup obj, string[] props, ref long objid);
        [OperationContract]
        ResultCode DeleteSpeechKeywordGroup(string token, long id);
        #endregion

        #region Recordings
        [OperationContract]
        ResultCode GetRecordings(string token, long[] ids, string[] properties, RecordingSettings settings, ref List<Recording> objLst);
        [OperationContract]
        ResultCode SetRecording(string token, Recording obj, string[] props, ref long objid);
        /// <summary>
        /// FaultContract lets this operation and the next two return a SOAP fault carrying a Fault,
        /// which a WCF client catches as FaultException&lt;Fault&gt;; no other operation here
        /// declares a typed fault. callId is an int here but a long in DeleteRecording, and
        /// recordingId comes back through ref.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRecordingFile(string token, int callId, Recording.RecordingSource recordingSource, List<AnnotationSource> annotationSource, bool annotationSourcesShouldMatch, RecordingRequestType recordingRequestType, ref long recordingId);
        /// <summary>
        /// Takes the same source, annotation and request-type arguments as GetRecordingFile plus
        /// requestDataToken, which comes before annotationSourcesShouldMatch, so the two bools sit
        /// in a different order than in GetRecordingFile. DataTokenInfo carries a data token with
        /// name, progress, size and result, the same fields FileCache.GetFileInfo reports.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetRecordingFileStatus(string token, int callId, Recording.RecordingSource recordingSource, List<AnnotationSource> annotationSource, bool requestDataToken, bool annotationSourcesShouldMatch, RecordingRequestType recordingRequestType, ref DataTokenInfo info);
        /// <summary>
        /// Needs both the call id and the recording id, each a long.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode DeleteRecording(string token, long callid, long recordingid);
        #endregion
    }

    /// <summary>
    /// Object updates and events reach the subscriber through the callback channel of its session.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaObjects_V1 : ICcaObjects_V1
    {
        /// <summary>
        /// The arguments match the fields of ObjectUpdateSubscription: connectionId and
        /// subscriptionId for the Subscription key, then object type, ids and property names; being
        /// duplex, notifications can reach the caller through ICcaObjectsCallback.
        /// </summary>
        [OperationContract]
        ResultCode SubscribeToObjectUpdateNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string[] properties);
        /// <summary>
        /// Besides the token, takes only the pair that keys a Subscription, connectionId and
        /// subscriptionId.
        /// </summary>
        [OperationContract]
        ResultCode UnsubscribeFromObjectUpdateNotifications(string token, string connectionId, string subscriptionId);
        /// <summary>
        /// Like the update subscription but with one eventName in place of property names, matching
        /// ObjectEventSubscription's Event field.
        /// </summary>
        [OperationContract]
        ResultCode SubscribeToObjectEventNotifications(string token, string connectionId, string subscriptionId, CcaObjectType objectType, long[] objectIds, string eventName);
        [OperationContract]
        ResultCode UnsubscribeFromObjectEventNotifications(string token, string connectionId, string subscriptionId);
    }

    #endregion

    /// <summary>
    /// Adds nothing to version 1 and is served over HTTP at its own name; since /ICcaObjects is a
    /// prefix of /ICcaObjects_V1, the host orders contracts by name descending so the longer
    /// address is matched first.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaObjects : ICcaObjects_V1
    {
    }

    /// <summary>
    /// Inherits the duplex version 1 and the plain unversioned contract; with a CallbackContract it
    /// is served over net.tcp on its own port, counted up from the net.tcp base port by its
    /// position among the duplex contracts.
    /// </summary>
    [ServiceContract(Namespace = "http://localhost", CallbackContract = typeof(ICcaObjectsCallback))]
    public interface IDuplexCcaObjects : IDuplexCcaObjects_V1, ICcaObjects
    {
    }
}
