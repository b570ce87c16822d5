using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ContactCenter.Models.CcaObject;

namespace CcaAPI
{
    /// <summary>
    /// A survey task offered to a face-to-face agent, with its survey, quota, groups and the revision of its task file.
    /// Lives in CcaAPI so that both Service.cs and IAgentService.cs resolve it.
    /// </summary>
    [DataContract]
    public class ClientFaceSurveyTask
    {
        [DataMember]
        public Models.Survey Survey { get; set; }

        [DataMember]
        public SurveyTask SurveyTask { get; set; }

        [DataMember]
        public IEnumerable<CapiGroup> CapiGroups { get; set; }

        [DataMember]
        public Models.Quota Quota { get; set; }

        [DataMember]
        public DateTime RevisionDate { get; set; }

        [DataMember]
        public int RevisionId { get; set; }

        [DataMember]
        public uint Checksum { get; set; }

        [DataMember]
        public int NewSeed { get; set; }
    }
}
