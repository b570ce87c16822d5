// Stand-in for the maker's ContactCenter object model: agent groups.
using System.Collections.Generic;

namespace ContactCenter.Models.CcaObject
{
    public class OutboundGroup : BaseCcaObject
    {
        /// <summary>The IVR or message job the group dials for.</summary>
        public long TaskId { get; set; }
    }

    public class OutboundGroupSettings { }

    public class InboundGroup : BaseCcaObject { }

    public class InboundGroupSettings { }

    /// <summary>
    /// A group of face-to-face (CAPI) interviewers working on one survey.
    /// </summary>
    public class CapiGroup : BaseCcaObject
    {
        public long SurveyId { get; set; }
        public List<CapiMembership> CapiMemberships { get; set; } = new List<CapiMembership>();
    }

    public class CapiMembership
    {
        public long AgentId { get; set; }
    }

    public class CapiGroupSettings
    {
        /// <summary>Load the memberships with the groups.</summary>
        public bool CapiMemberships { get; set; }
    }

    public class CodingGroup : BaseCcaObject { }

    public class CodingGroupSettings { }
}
