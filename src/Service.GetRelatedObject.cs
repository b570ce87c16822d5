/*
 * Resolves the id of an object related to a source object by searching the in-memory `_objects`
 * collections, each of which is found by its CLR type. GetRelatedObject converts the two short
 * type codes to CcaObjectType and picks a branch by the target and source pair. Every branch
 * writes the ref parameter only just before returning true, so on false the caller's value is left
 * unchanged. GetTypeForCcaObjectType wraps GetTypesForCcaObjectType and returns only its object
 * type.
 */
using CcaAPI.Helpers;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CcaAPI
{
    public partial class Service
    {
        /// <summary>
        /// Returns true and sets lTargetObjectId when a related object is found. Any lookup here
        /// throws if `_objects` has no collection for the type (First) or if more than one object
        /// matches (SingleOrDefault), rather than returning false.
        /// </summary>
        public bool GetRelatedObject(short sSourceObjectType, long lSourceObjectId, short sTargetObjectType, ref long lTargetObjectId)
        {
            CcaObjectType eSourceObjectType = (CcaObjectType)sSourceObjectType;
            CcaObjectType eTargetObjectType = (CcaObjectType)sTargetObjectType;
            
            // With an outbound group as the target, only the agent, outbound group, location, job,
            // job link and list sources are handled. Any other source leaves the switch and ends
            // in the final false.
            if (eTargetObjectType == CcaObjectType.OutboundGroup)
            {
                switch (eSourceObjectType)
                {
                    case CcaObjectType.Agent:
                        {
                            long lOutboundGroupId = -1;
                            
                            // Yields null when no agent has this id, which breaks out to the final
                            // false.
                            Agent agent = _objects.First(o => o.ObjectType == typeof(Agent)).Objects.Cast<Agent>().SingleOrDefault(s => s.Id == lSourceObjectId);

                            if (agent == null)
                                break;

                            lOutboundGroupId = agent.Memberships.OutboundGroupId;

                            // Only a positive group id counts as a membership, so zero or a
                            // negative id means the agent belongs to no outbound group.
                            if(lOutboundGroupId > 0)
                            {
                                // Checks that the group still exists before reporting its id, so a
                                // membership that points at a missing group returns false.
                                OutboundGroup outboundGroup = _objects.First(o => o.ObjectType == typeof(OutboundGroup)).Objects.Cast<OutboundGroup>().Where(s => s.Id == lOutboundGroupId).SingleOrDefault();

                                if (outboundGroup == null)
                                    break;

                                lTargetObjectId = lOutboundGroupId;

                                return true;
                            }

                            break;
                        }
                    case CcaObjectType.OutboundGroup:
                        // An outbound group is related to itself, so the source id is returned
                        // unchanged and no lookup is done.
                        lTargetObjectId = lSourceObjectId;
                        return true;
                    case CcaObjectType.Location:
                        Location location = _objects.First(o => o.ObjectType == typeof(Location)).Objects.Cast<Location>().SingleOrDefault(s => s.Id == lSourceObjectId);

                        if (location == null)
                            return false;

                        // A location reaches its outbound group through the agent currently at it;
                        // from here the steps match the agent case.
                        long lAgentId = location.ObjectState.CurrentAgentId;

                        long lLocationOutboundGroupId = -1;

                        Agent currentAgent = _objects.First(o => o.ObjectType == typeof(Agent)).Objects.Cast<Agent>().SingleOrDefault(s => s.Id == lAgentId);

                        if (currentAgent == null)
                            break;

                        lLocationOutboundGroupId = currentAgent.Memberships.OutboundGroupId;

                        if (lLocationOutboundGroupId > 0)
                        {
                            OutboundGroup outboundGroup = _objects.First(o => o.ObjectType == typeof(OutboundGroup)).Objects.Cast<OutboundGroup>().SingleOrDefault(s => s.Id == lLocationOutboundGroupId);

                            if (outboundGroup == null)
                                break;

                            lTargetObjectId = lLocationOutboundGroupId;

                            return true;
                        }

                        break;
                    case CcaObjectType.IvrJob:
                    case CcaObjectType.MessageJob:
                    case CcaObjectType.MessageJobLink:
                    case CcaObjectType.IvrJobLink:
                        // The four job source types share this branch and are matched on the
                        // group's TaskId, not its Id. If two groups share a TaskId, the call
                        // throws.
                        OutboundGroup jobOutboundGroup = _objects.First(o => o.ObjectType == typeof(OutboundGroup)).Objects.Cast<OutboundGroup>().SingleOrDefault(s => s.TaskId == lSourceObjectId);

                        if (jobOutboundGroup != null)
                        {
                            lTargetObjectId = jobOutboundGroup.Id;
                            return true;
                        }

                        break;
                    case CcaObjectType.List:
                        List list = _objects.First(o => o.ObjectType == typeof(List)).Objects.Cast<List>().SingleOrDefault(s => s.Id == lSourceObjectId);

                        // A list is related only when its target type is an outbound group; its
                        // TargetId then holds the group id.
                        if (list == null || list.TargetType != ListTargetType.OutboundGroup)
                            break;

                        OutboundGroup listOutboundGroup = _objects.First(o => o.ObjectType == typeof(OutboundGroup)).Objects.Cast<OutboundGroup>().SingleOrDefault(s => s.Id == list.TargetId);

                        if (listOutboundGroup == null)
                            break;

                        lTargetObjectId = listOutboundGroup.Id;

                        return true;
                }
            }
            else if(eSourceObjectType == CcaObjectType.JobSchedule && eTargetObjectType == CcaObjectType.Job)
            {
                // For a schedule, the job id is read from JobLinkId.
                JobSchedule jobSchedule = _objects.First(o => o.ObjectType == typeof(JobSchedule)).Objects.Cast<JobSchedule>().SingleOrDefault(s => s.Id == lSourceObjectId);

                if (jobSchedule != null)
                {
                    lTargetObjectId = jobSchedule.JobLinkId;
                    return true;
                }
            }
            else if ((eSourceObjectType == CcaObjectType.JobLink || eSourceObjectType == CcaObjectType.Job) && eTargetObjectType == CcaObjectType.SpeechJobLink)
            {
                // This pair is tested before the general job-link branch below, so that branch
                // never sees a speech job link target. The result is the link's JobId.
                JobLink jobLink = _objects.First(o => o.ObjectType == typeof(JobLink)).Objects.Cast<JobLink>().SingleOrDefault(s => s.Id == lSourceObjectId);

                if (jobLink != null)
                {
                    lTargetObjectId = jobLink.JobId;
                    return true;
                }
            }
            else if ((eSourceObjectType == CcaObjectType.JobLink || eSourceObjectType == CcaObjectType.Job))
            {
                JobLink jobLink = _objects.First(o => o.ObjectType == typeof(JobLink)).Objects.Cast<JobLink>().SingleOrDefault(s => s.Id == lSourceObjectId);

                if (jobLink != null)
                {
                    // A target code of -1 asks for the type of the linked object. The result is
                    // then a type code, not an id.
                    if ((int)eTargetObjectType == -1)
                    {
                        lTargetObjectId = jobLink.ObjectType;
                        return true;
                    }
                    else if (jobLink.ObjectType == (int)eTargetObjectType)
                    {
                        lTargetObjectId = jobLink.ObjectId;
                        return true;
                    }
                }
            }
            else if(eSourceObjectType == CcaObjectType.SpeechJobLink && eTargetObjectType == CcaObjectType.JobLink)
            {
                // The source id is compared with the speech job link's JobId, and the link's own
                // Id is returned.
                SpeechJobLink speechJobLink = _objects.First(o => o.ObjectType == typeof(SpeechJobLink)).Objects.Cast<SpeechJobLink>().SingleOrDefault(s => s.JobId == lSourceObjectId);

                if (speechJobLink != null)
                {
                    lTargetObjectId = speechJobLink.Id;
                    return true;
                }
            }
            else if (eSourceObjectType == CcaObjectType.SpeechJobLink && eTargetObjectType == CcaObjectType.Job)
            {
                // Searches JobLink, not SpeechJobLink, by JobId, and returns that job link's Id.
                JobLink jobLink = _objects.First(o => o.ObjectType == typeof(JobLink)).Objects.Cast<JobLink>().SingleOrDefault(s => s.JobId == lSourceObjectId);

                if (jobLink != null)
                {
                    lTargetObjectId = jobLink.Id;
                    return true;
                }
            }
            
            // Reached for unhandled type pairs and failed lookups; lTargetObjectId is not changed.
            return false;
        }

        /// <summary>
        /// Returns only the object type and drops the settings type. Returns null when the lookup
        /// fails.
        /// </summary>
        private Type GetTypeForCcaObjectType(CcaObjectType ccaType)
        {
            Type objectType = null;
            Type settingsType = null;

            // settingsType is needed only to fill the ref parameters of GetTypesForCcaObjectType,
            // and its value is discarded.
            if (!GetTypesForCcaObjectType(ccaType, ref objectType, ref settingsType))
                return null;

            return objectType;
        }

    }
}
