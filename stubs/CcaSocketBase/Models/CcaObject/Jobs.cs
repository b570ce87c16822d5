// Stand-in for the maker's ContactCenter object model: jobs, their links and schedules.
namespace ContactCenter.Models.CcaObject
{
    public class Job : BaseCcaObject { }

    public class JobSettings { }

    public class SpeechJob : Job { }

    public class SpeechJobSettings { }

    public class ListJobEmail : Job { }

    public class ListJobEmailSettings { }

    public class ListJobUpdateData : Job { }

    public class ListJobUpdateDataSettings { }

    public class ListJobSwitchContactMode : Job { }

    public class ListJobSwitchContactModeSettings { }

    /// <summary>
    /// Links a job to the object it works on.
    /// </summary>
    public class JobLink : BaseCcaObject
    {
        public long JobId { get; set; }
        /// <summary>CcaObjectType code of the linked object.</summary>
        public int ObjectType { get; set; }
        public long ObjectId { get; set; }
    }

    public class JobLinkSettings { }

    public class SpeechJobLink : JobLink { }

    public class SpeechJobLinkSettings { }

    public class JobSchedule : BaseCcaObject
    {
        public long JobLinkId { get; set; }
    }

    public class JobScheduleSettings { }

    public class SpeechKeywordGroup : BaseCcaObject { }

    public class SpeechKeywordGroupSettings { }
}
