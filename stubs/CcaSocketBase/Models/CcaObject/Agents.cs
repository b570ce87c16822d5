// Stand-in for the maker's ContactCenter object model: agents, locations, restrictions and skills.
namespace ContactCenter.Models.CcaObject
{
    public class Agent : BaseCcaObject
    {
        public string UserName { get; set; }
        public long RestrictionId { get; set; }
        public AgentMemberships Memberships { get; set; } = new AgentMemberships();
    }

    public class AgentMemberships
    {
        /// <summary>Zero or less: the agent is in no outbound group.</summary>
        public long OutboundGroupId { get; set; }
    }

    public class AgentSettings { }

    public class Location : BaseCcaObject
    {
        public LocationState ObjectState { get; set; } = new LocationState();
    }

    public class LocationState
    {
        public long CurrentAgentId { get; set; }
    }

    public class LocationSettings { }

    public class Restriction : BaseCcaObject
    {
        public RestrictionManagement RestrictionManagement { get; set; } = new RestrictionManagement();
    }

    /// <summary>
    /// The general permissions a restriction grants.
    /// </summary>
    public class RestrictionManagement
    {
        public bool AllowDirectAccessData { get; set; }
        public bool AllowChangeLoggingSettings { get; set; }
        public bool AllowDeleteRecordings { get; set; }
        public bool AllowEditAuthenticationTokens { get; set; }
        public bool AllowGeneralChanges { get; set; }
        public bool AllowViewEditDatabaseConnectionConfigurations { get; set; }
        public bool AllowViewEditModules { get; set; }
        public bool AllowStopAnyReport { get; set; }
        public bool AllowViewAlarms { get; set; }
        public bool AllowViewAuthenticationTokens { get; set; }
        public bool AllowViewRecordings { get; set; }
        public bool AllowViewLiveCalls { get; set; }
        public bool AllowViewLoggingSettings { get; set; }
        public bool AllowViewWebConnections { get; set; }
    }

    public class RestrictionSettings { }

    public class Skill : BaseCcaObject { }

    public class SkillSettings { }
}
