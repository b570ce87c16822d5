// Stand-in for the maker's ContactCenter object model: the object type codes the CCA server and the restrictions use.
namespace ContactCenter.Models.CcaObject.Enums
{
    /// <summary>
    /// Each name equals its model class in ContactCenter.Models.CcaObject where one exists; the numbers are the server's type codes.
    /// </summary>
    public enum CcaObjectType
    {
        all = 0,
        Agent = 1,
        OutboundGroup = 2,
        InboundGroup = 3,
        Location = 4,
        Restriction = 5,
        Sla = 6,
        StatisticsAgent = 7,
        Route = 8,
        Task = 9,
        SurveyTask = 10,
        VBScriptTask = 11,
        CTScriptTask = 12,
        EmailBox = 13,
        Web = 14,
        WebChat = 15,
        WebCallback = 16,
        WebConnection = 17,
        List = 18,
        ListJobEmail = 19,
        ListJobUpdateData = 20,
        ListJobSwitchContactMode = 21,
        Skill = 22,
        Recording = 23,
        InboundNumber = 24,
        Pause = 25,
        Module = 26,
        GeneralSetting = 27,
        CapiGroup = 28,
        Report = 29,
        CodingGroup = 30,
        SpeechKeywordGroup = 31,
        Job = 32,
        SpeechJob = 33,
        JobLink = 34,
        SpeechJobLink = 35,
        JobSchedule = 36,
        DatabaseConnectionConfiguration = 37,
        IVRProject = 38,
        Survey = 39,
        IvrJob = 40,
        IvrJobLink = 41,
        MessageJob = 42,
        MessageJobLink = 43
    }
}
