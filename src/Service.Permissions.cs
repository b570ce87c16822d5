using log4net;
using System;
using System.ServiceModel;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using CcaAPI.Interfaces;
using log4net.Repository.Hierarchy;
using log4net.Appender;
using log4net.Core;
using System.Data;
using ContactCenter.Enums;
using CcaAPI.Helpers;
using Newtonsoft.Json;
using ContactCenter;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;

namespace CcaAPI
{
    // NOTE: If you change the class name "Service" here, you must also update the reference to "Service" in Web.config and in the associated .svc file.
    /// <summary>
    /// Contains all CCA API methods.
    /// Every method in this class can be called from a WCF client
    /// </summary>
    public partial class Service : IAgentService, IAgentService_V1, IDuplexAgentService, IDuplexAgentService_V1, ICcaObjects, ICcaObjects_V1, IDuplexCcaObjects, IDuplexCcaObjects_V1, ICcaQuota, ICcaQuota_V1, IDuplexCcaQuota, IDuplexCcaQuota_V1, ICcaReports, ICcaReports_V1, IDuplexCcaReports, IDuplexCcaReports_V1, IService, IService_V1, IDuplexService, IDuplexService_V1
    {
         /// <summary>
         /// Maps an object type to its model type and its settings type. Returns false for an
         /// unmapped type and leaves both ref arguments as the caller passed them.
         /// </summary>
         private bool GetTypesForCcaObjectType(CcaObjectType ccaType, ref Type objectType, ref Type settingsType)
        {
            // Find the types for the concret object
            switch (ccaType)
            {
                case CcaObjectType.OutboundGroup: objectType = typeof(OutboundGroup); settingsType = typeof(OutboundGroupSettings); break;
                case CcaObjectType.InboundGroup: objectType = typeof(InboundGroup); settingsType = typeof(InboundGroupSettings); break;
                case CcaObjectType.Agent: objectType = typeof(Agent); settingsType = typeof(AgentSettings); break;
                case CcaObjectType.Location: objectType = typeof(Location); settingsType = typeof(LocationSettings); break;
                case CcaObjectType.Restriction: objectType = typeof(Restriction); settingsType = typeof(RestrictionSettings); break;
                case CcaObjectType.Sla: objectType = typeof(Sla); settingsType = typeof(SLASettings); break;
                case CcaObjectType.StatisticsAgent: objectType = typeof(OutboundGroup); settingsType = typeof(OutboundGroupSettings); break;
                case CcaObjectType.Route: objectType = typeof(Route); settingsType = typeof(RouteSettings); break;
                case CcaObjectType.Task: objectType = typeof(Task); settingsType = typeof(TaskSettings); break;
                // The task variants have their own model types but share TaskSettings with Task.
                case CcaObjectType.SurveyTask: objectType = typeof(SurveyTask); settingsType = typeof(TaskSettings); break;
                case CcaObjectType.VBScriptTask: objectType = typeof(VBScriptTask); settingsType = typeof(TaskSettings); break;
                case CcaObjectType.CTScriptTask: objectType = typeof(CTScriptTask); settingsType = typeof(TaskSettings); break;
                case CcaObjectType.EmailBox: objectType = typeof(EmailBox); settingsType = typeof(EmailBoxSettings); break;
                // Web, WebChat and WebCallback share one model and one settings type, so a lookup
                // by any of the three resolves to Web.
                case CcaObjectType.Web:
                case CcaObjectType.WebChat:
                case CcaObjectType.WebCallback: objectType = typeof(Web); settingsType = typeof(WebSettings); break;
                case CcaObjectType.WebConnection: objectType = typeof(WebConnection); settingsType = typeof(WebConnectionSettings); break;
                case CcaObjectType.List: objectType = typeof(ContactCenter.Models.CcaObject.List); settingsType = typeof(ListSettings); break;
                case CcaObjectType.ListJobEmail: objectType = typeof(ListJobEmail); settingsType = typeof(ListJobEmailSettings); break;
                case CcaObjectType.ListJobUpdateData: objectType = typeof(ListJobUpdateData); settingsType = typeof(ListJobUpdateDataSettings); break;
                case CcaObjectType.ListJobSwitchContactMode: objectType = typeof(ListJobSwitchContactMode); settingsType = typeof(ListJobSwitchContactModeSettings); break;
                case CcaObjectType.Skill: objectType = typeof(Skill); settingsType = typeof(SkillSettings); break;
                case CcaObjectType.Recording: objectType = typeof(Recording); settingsType = typeof(RecordingSettings); break;
                case CcaObjectType.InboundNumber: objectType = typeof(ContactCenter.Models.CcaObject.InboundNumber); settingsType = typeof(InboundNumberSettings); break;
                case CcaObjectType.Pause: objectType = typeof(Pause); settingsType = typeof(PauseSettings); break;
                case CcaObjectType.Module: objectType = typeof(Module); settingsType = typeof(ModuleSettings); break;
                case CcaObjectType.GeneralSetting: objectType = typeof(GeneralSetting); settingsType = typeof(GeneralSettingSettings); break;
                case CcaObjectType.CapiGroup: objectType = typeof(CapiGroup); settingsType = typeof(CapiGroupSettings); break;
                case CcaObjectType.Report: objectType = typeof(Report); settingsType = typeof(ReportSettings); break;
                case CcaObjectType.CodingGroup: objectType = typeof(CodingGroup); settingsType = typeof(CodingGroupSettings); break;
                case CcaObjectType.SpeechKeywordGroup: objectType = typeof(SpeechKeywordGroup); settingsType = typeof(SpeechKeywordGroupSettings); break;
                case CcaObjectType.Job: objectType = typeof(Job); settingsType = typeof(JobSettings); break;
                case CcaObjectType.SpeechJob: objectType = typeof(SpeechJob); settingsType = typeof(SpeechJobSettings); break;
                case CcaObjectType.JobLink: objectType = typeof(JobLink); settingsType = typeof(JobLinkSettings); break;
                case CcaObjectType.SpeechJobLink: objectType = typeof(SpeechJobLink); settingsType = typeof(SpeechJobLinkSettings); break;
                case CcaObjectType.JobSchedule: objectType = typeof(JobSchedule); settingsType = typeof(JobScheduleSettings); break;
                case CcaObjectType.DatabaseConnectionConfiguration: objectType = typeof(DatabaseConnectionConfiguration); settingsType = typeof(DatabaseConnectionConfigurationSettings); break;

                // Any enum value not listed above is reported as unmapped. A new CcaObjectType
                // needs its own case here before its types can be resolved.
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Check if the object exist in cache
        /// </summary>
        /// <param name="token"></param>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool? IsExistingCacheObject(string token, CcaObjectType type, long id)
        {
            // A type with no mapping comes back null and is rejected with InvalidDataException, so
            // an unmapped type throws instead of returning false. The nullable result is therefore
            // always true or false here.
            Type objType = GetTypeForCcaObjectType(type);
            if (objType == null) { throw new InvalidDataException(); }
            // The cache is searched across every entry whose element type equals or derives from
            // the mapped type. Null entries are skipped. The Id is read by reflection on the
            // mapped type and unboxed as long, so that property must be declared long, or the cast
            // throws InvalidCastException. An empty cache gives false.
            return _objects.Where(o => o.ObjectType == objType || o.ObjectType.IsSubclassOf(objType)).SelectMany(o => o.Objects).Any(o => o != null && (long)objType.GetProperty("Id").GetValue(o) == id);
        }

        /// <summary>
        /// Retrieve the supervisorRestriction from the token
        /// </summary>
        /// <param name="token"></param>
        /// <param name="resultCode"></param>
        /// <returns></returns>
        private SupervisorRestriction GetSupervisorRestrictionFromToken(string token, out ResultCode resultCode)
        {
            //Retrieve restriction from the authentication token
            var authToken = GetAuthenticationRuntimeData(token, false);
            // An unknown or expired token yields UnordinaryError. Whenever the result code is not
            // Success the method returns null, so callers must test the code before using the
            // restriction.
            if (authToken == null)
            {
                resultCode = ResultCode.UnordinaryError;
                return null;
            }

            //Retrieve supervisorRestriction from the restriction
            var restriction = GetSupervisorRestriction(authToken.RestrictionId);
            // The token resolved but its RestrictionId has no supervisor restriction, which is
            // reported separately as RestrictionError.
            if (restriction == null)
            {
                resultCode = ResultCode.RestrictionError;
                return null;
            }

            resultCode = ResultCode.Success;
            return restriction;
        }

        /// <summary>
        /// This method will check if the account used have the right to create a new of the specified type
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="objectType">The specified object type of the new object</param>
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowCreateObject(string token, CcaObjectType objectType, ref bool allowed)
        {
            var resultCode = ResultCode.Success;
            // The initial value is overwritten by the out parameter. Only the code returned from
            // the token lookup decides whether the check runs.
            var restriction = GetSupervisorRestrictionFromToken(token, out resultCode);

            // On any failure the method returns before assigning allowed, so the caller's value of
            // allowed is left unchanged.
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            // Only reached with a non-null restriction, because a Success code always comes with
            // one.
            allowed = restriction.IsAllowNew(objectType);

            return resultCode;
        }

        /// <summary>
        /// This method will check if the account used have the right to delete a object of the specified type
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="objectType">The specified object type of the object</param>
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowDeleteObject(string token, CcaObjectType objectType, ref bool allowed)
        {
            var resultCode = ResultCode.Success;
            var restriction = GetSupervisorRestrictionFromToken(token, out resultCode);

            // As in the create check, allowed keeps the caller's value when the token or
            // restriction cannot be resolved.
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            allowed = restriction.IsAllowDelete(objectType);

            return resultCode;
        }

        /// <summary>
        /// This method will check if the account used have the right to view the defaults of the specified type
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="objectType">The specified object type of the object</param>
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowViewDefault(string token, CcaObjectType objectType, ref bool allowed)
        {
            var resultCode = ResultCode.Success;
            var restriction = GetSupervisorRestrictionFromToken(token, out resultCode);

            // As in the create check, allowed keeps the caller's value when the token or
            // restriction cannot be resolved.
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            allowed = restriction.IsAllowViewDefault(objectType);

            return resultCode;
        }

        /// <summary>
        /// This method will check if the account used have the right to edit the defaults of the specified type
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="objectType">The specified object type of the object</param>
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowEditDefault(string token, CcaObjectType objectType, ref bool allowed)
        {
            var resultCode = ResultCode.Success;
            var restriction = GetSupervisorRestrictionFromToken(token, out resultCode);

            // As in the create check, allowed keeps the caller's value when the token or
            // restriction cannot be resolved.
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            allowed = restriction.IsAllowEditDefault(objectType);

            return resultCode;
        }

        /// <summary>
        /// This method will check if the account used have the right to the specifed option of the specified object id
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="objectType">The specified object type of the new object</param>
        /// <param name="objectId">The specified object id</param>
        /// <param name="option">The option</param> 
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowForObject(string token, CcaObjectType objectType, long objectId, SupervisorRestriction.Option option, ref bool allowed)
        {
            var resultCode = ResultCode.Success;
            // The id is looked up in the cache before the token is resolved. An id that is not
            // cached returns ObjectIdUnknownOrNoRestrictions even when the token is invalid, and
            // only a cached id reaches the restriction check.
            if (IsExistingCacheObject(token, objectType, objectId) != true) { return ResultCode.ObjectIdUnknownOrNoRestrictions; }
            var restriction = GetSupervisorRestrictionFromToken(token, out resultCode);

            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            // The answer depends on the option, the type and the specific object id, unlike the
            // type-wide create, delete and default checks above.
            allowed = restriction.IsAllow(option, objectType, objectId);

            return resultCode;
        }

        /// <summary>
        /// This method will check if the account used have the right to the specifed option of the specified object id
        /// </summary>
        /// <param name="token">Authentication token generated for API usage</param>
        /// <param name="option">The option</param> 
        /// <param name="allowed">Return if the object should be allowed</param>
        /// <returns>Result code indicating if the execution was successfull, otherwise a result code with the error detail</returns>
        public ResultCode GetAllowedGeneral(string token, SupervisorRestriction.GeneralOption option, ref bool allowed)
        {
            // The token is resolved directly here, so an unknown token gives UnordinaryError, the
            // same as in the shared lookup, but no RestrictionError case exists.
            var authToken = GetAuthenticationRuntimeData(token, false);
            if (authToken == null)
            {
                return ResultCode.UnordinaryError;
            }

            // The general options are read from the Restriction object loaded for the token's
            // RestrictionId, not from the SupervisorRestriction that the other permission checks
            // use.
            List<Restriction> restrictions = new List<Restriction>();
            var resultCode = GetTypedObjects<Restriction>(token, new long[] { authToken.RestrictionId }, null, null, ref restrictions);
            // A failing load is passed through as its own result code, and allowed is left
            // unchanged.
            if (resultCode != ResultCode.Success) { return resultCode; }
            // Exactly one Restriction must come back for the token's RestrictionId. None or
            // several is reported as InconsistentObject rather than picking one.
            if (restrictions.Count() != 1) { return ResultCode.InconsistentObject; }
            var restrictionManagement = restrictions.First().RestrictionManagement;

            // Reset before the switch so that an option with no case below returns false together
            // with Success.
            allowed = false;
            switch (option)
            {
                case SupervisorRestriction.GeneralOption.DirectAccessData: allowed = restrictionManagement.AllowDirectAccessData; break;
                case SupervisorRestriction.GeneralOption.ChangeLoggingSettings: allowed = restrictionManagement.AllowChangeLoggingSettings; break;
                case SupervisorRestriction.GeneralOption.DeleteRecordings: allowed = restrictionManagement.AllowDeleteRecordings; break;
                case SupervisorRestriction.GeneralOption.EditAuthenticationTokens: allowed = restrictionManagement.AllowEditAuthenticationTokens; break;
                case SupervisorRestriction.GeneralOption.GeneralChanges: allowed = restrictionManagement.AllowGeneralChanges; break;
                case SupervisorRestriction.GeneralOption.ViewEditDatabaseConnectionConfigurations: allowed = restrictionManagement.AllowViewEditDatabaseConnectionConfigurations; break;
                case SupervisorRestriction.GeneralOption.ViewEditModules: allowed = restrictionManagement.AllowViewEditModules; break;
                case SupervisorRestriction.GeneralOption.StopAnyReport: allowed = restrictionManagement.AllowStopAnyReport; break;
                case SupervisorRestriction.GeneralOption.ViewAlarms: allowed = restrictionManagement.AllowViewAlarms; break;
                case SupervisorRestriction.GeneralOption.ViewAuthenticationTokens: allowed = restrictionManagement.AllowViewAuthenticationTokens; break;
                case SupervisorRestriction.GeneralOption.ViewRecodings: allowed = restrictionManagement.AllowViewRecordings; break;
                case SupervisorRestriction.GeneralOption.ViewLiveCalls: allowed = restrictionManagement.AllowViewLiveCalls; break;
                case SupervisorRestriction.GeneralOption.ViewLogging: allowed = restrictionManagement.AllowViewLoggingSettings; break;
                case SupervisorRestriction.GeneralOption.ViewWebConnections: allowed = restrictionManagement.AllowViewWebConnections; break;
            }

            // Success only means the option was read. The permission itself is in allowed.
            return ResultCode.Success;
        }

        /// <summary>
        /// Reports whether the given environment is enabled for the token's supervisor restriction.
        /// On a failed token or restriction lookup, value keeps the caller's value.
        /// </summary>
        public ResultCode GetEnvironmentEnabled(string token, SupervisorRestriction.Environment environment, ref bool value)
        {
            var restriction = GetSupervisorRestrictionFromToken(token, out ResultCode resultCode);
            if (resultCode != ResultCode.Success) { return resultCode; }

            value = restriction.IsEnableEnvironment(environment);

            return resultCode;
        }

        /// <summary>
        /// The following get, set and delete methods each forward to the shared generic helper for
        /// their model type. Token handling and result codes therefore come from those helpers.
        /// </summary>
        public ResultCode GetRoutes(string token, long[] ids, string[] properties, RouteSettings settings, ref List<Route> objLst)
        {
            return GetTypedObjects<Route>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetRoute(string token, Route obj, string[] props, ref long objid)
        {
            // Every set method below passes the same empty string as the last argument to the
            // shared setter.
            return SetObject<Route>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteRoute(string token, long id)
        {
            return DeleteTypedObject<Route>(token, id);
        }

        public ResultCode GetSkills(string token, long[] ids, string[] properties, SkillSettings settings, ref List<Skill> objLst)
        {
            return GetTypedObjects<Skill>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetSkill(string token, Skill obj, string[] props, ref long objid)
        {
            return SetObject<Skill>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteSkill(string token, long id)
        {
            return DeleteTypedObject<Skill>(token, id);
        }

        public ResultCode GetSlas(string token, long[] ids, string[] properties, SLASettings settings, ref List<Sla> objLst)
        {
            return GetTypedObjects<Sla>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetSla(string token, Sla obj, string[] props, ref long objid)
        {
            return SetObject<Sla>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteSla(string token, long id)
        {
            return DeleteTypedObject<Sla>(token, id);
        }
        
        public ResultCode GetWebs(string token, long[] ids, string[] properties, WebSettings settings, ref List<ContactCenter.Models.CcaObject.Web> objLst)
        {
            // The list is declared with the fully qualified Web model and is filled by the helper
            // typed on Web, so both names refer to the same type.
            return GetTypedObjects<Web>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetWeb(string token, Web obj, string[] props, ref long objid)
        {
            return SetObject<Web>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteWeb(string token, long id)
        {
            return DeleteTypedObject<Web>(token, id);
        }

        public ResultCode GetWebConnections(string token, long[] ids, string[] properties, WebConnectionSettings settings, ref List<ContactCenter.Models.CcaObject.WebConnection> objLst)
        {
            return GetTypedObjects<WebConnection>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetWebConnection(string token, WebConnection obj, string[] props, ref long objid)
        {
            return SetObject<WebConnection>(token, obj, props, ref objid, "");
        }

        public ResultCode GetListJobEmails(string token, long[] ids, string[] properties, ListJobEmailSettings settings, ref List<ListJobEmail> objLst)
        {
            return GetTypedObjects<ListJobEmail>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetListJobEmail(string token, ListJobEmail obj, string[] props, ref long objid)
        {
            return SetObject<ListJobEmail>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteListJobEmail(string token, long id)
        {
            return DeleteTypedObject<ListJobEmail>(token, id);
        }

        public ResultCode GetListJobUpdateDatas(string token, long[] ids, string[] properties, ListJobUpdateDataSettings settings, ref List<ListJobUpdateData> objLst)
        {
            return GetTypedObjects<ListJobUpdateData>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetListJobUpdateData(string token, ListJobUpdateData obj, string[] props, ref long objid)
        {
            return SetObject<ListJobUpdateData>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteListJobUpdateData(string token, long id)
        {
            return DeleteTypedObject<ListJobUpdateData>(token, id);
        }

        public ResultCode GetListJobSwitchContactModes(string token, long[] ids, string[] properties, ListJobSwitchContactModeSettings settings, ref List<ListJobSwitchContactMode> objLst)
        {
            return GetTypedObjects<ListJobSwitchContactMode>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetListJobSwitchContactMode(string token, ListJobSwitchContactMode obj, string[] props, ref long objid)
        {
            return SetObject<ListJobSwitchContactMode>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteListJobSwitchContactMode(string token, long id)
        {
            return DeleteTypedObject<ListJobSwitchContactMode>(token, id);
        }

        public ResultCode GetSpeechJobs(string token, long[] ids, string[] properties, SpeechJobSettings settings, ref List<SpeechJob> objLst)
        {
            return GetTypedObjects<SpeechJob>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetSpeechJob(string token, SpeechJob obj, string[] props, ref long objid)
        {
            return SetObject<SpeechJob>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteSpeechJob(string token, long id)
        {
            return DeleteTypedObject<SpeechJob>(token, id);
        }

        public ResultCode GetJobLinks(string token, long[] ids, string[] properties, JobLinkSettings settings, ref List<JobLink> objLst)
        {
            return GetTypedObjects<JobLink>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetJobLink(string token, JobLink obj, string[] props, ref long objid)
        {
            return SetObject<JobLink>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteJobLink(string token, long id)
        {
            return DeleteTypedObject<JobLink>(token, id);
        }

        /// <summary>
        /// Speech job links are filtered with JobLinkSettings, the same settings type used for
        /// plain job links.
        /// </summary>
        public ResultCode GetSpeechJobLinks(string token, long[] ids, string[] properties, JobLinkSettings settings, ref List<SpeechJobLink> objLst)
        {
            return GetTypedObjects<SpeechJobLink>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetSpeechJobLink(string token, SpeechJobLink obj, string[] props, ref long objid)
        {
            return SetObject<SpeechJobLink>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteSpeechJobLink(string token, long id)
        {
            return DeleteTypedObject<SpeechJobLink>(token, id);
        }

        public ResultCode GetJobSchedules(string token, long[] ids, string[] properties, JobScheduleSettings settings, ref List<JobSchedule> objLst)
        {
            return GetTypedObjects<JobSchedule>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetJobSchedule(string token, JobSchedule obj, string[] props, ref long objid)
        {
            return SetObject<JobSchedule>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteJobSchedule(string token, long id)
        {
            return DeleteTypedObject<JobSchedule>(token, id);
        }

        public ResultCode GetSpeechKeywordGroups(string token, long[] ids, string[] properties, SpeechKeywordGroupSettings settings, ref List<SpeechKeywordGroup> objLst)
        {
            return GetTypedObjects<SpeechKeywordGroup>(token, ids, properties, settings, ref objLst);
        }

        public ResultCode SetSpeechKeywordGroup(string token, SpeechKeywordGroup obj, string[] props, ref long objid)
        {
            return SetObject<SpeechKeywordGroup>(token, obj, props, ref objid, "");
        }

        public ResultCode DeleteSpeechKeywordGroup(string token, long id)
        {
            return DeleteTypedObject<SpeechKeywordGroup>(token, id);
        }
    }
}
