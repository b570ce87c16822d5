// Stand-in for the maker's ContactCenter object model: the other configuration objects.
using ContactCenter.Models.CcaObject.Enums;

namespace ContactCenter.Models.CcaObject
{
    /// <summary>
    /// A calling list.
    /// </summary>
    public class List : BaseCcaObject
    {
        public ListTargetType TargetType { get; set; }
        public long TargetId { get; set; }
    }

    public class ListSettings { }

    public class Recording : BaseCcaObject
    {
        public enum RecordingSource
        {
            Agent = 0,
            Contact = 1,
            All = 2,
            AllMp3 = 3
        }
    }

    public class RecordingSettings { }

    public class EmailBox : BaseCcaObject { }

    public class EmailBoxSettings { }

    public class InboundNumber : BaseCcaObject { }

    public class InboundNumberSettings { }

    public class Pause : BaseCcaObject { }

    public class PauseSettings { }

    public class Module : BaseCcaObject { }

    public class ModuleSettings { }

    public class DatabaseConnectionConfiguration : BaseCcaObject
    {
        public string ConnectionString { get; set; }
        public string ReportsConnectionString { get; set; }
    }

    public class DatabaseConnectionConfigurationSettings { }

    public class Route : BaseCcaObject { }

    public class RouteSettings { }

    public class Sla : BaseCcaObject { }

    public class SLASettings { }

    public class Web : BaseCcaObject { }

    public class WebSettings { }

    public class WebConnection : BaseCcaObject { }

    public class WebConnectionSettings { }

    public class GeneralSetting : BaseCcaObject { }

    public class GeneralSettingSettings { }

    public class IVRProject : BaseCcaObject { }

    public class IVRProjectSettings { }

    public class Report : BaseCcaObject { }

    public class ReportSettings { }
}
