/*
 * Defines numeric codes for installer file kinds, call events and statuses, object lock modes,
 * supervisor actions and token kinds. The enums do not refer to one another. Each member's numeric
 * value comes either from its position or from an explicit number.
 */
namespace CcaAPI.Enums
{
    /// <summary>
    /// Values are implicit, counting from 0 in declaration order, so inserting a member anywhere
    /// but the end renumbers every member after it.
    /// </summary>
    public enum AppFileType
    {
        CatiSetup,
        SyvonixFaceSetup,
        SupervisorSetup,
        WebProdSetup,
        ReportingServiceSetup,
        ExportServiceSetup,
        AgentMonitoringServiceSetup,
        SpeechServiceSetup,
        PackagesSetup,
        SupervisorClickAndGo,
        CatiClickAndGo
    }

    /// <summary>
    /// Implicit values run from 0 to 23 by position, so StatusChanged is 0 and is also the value of
    /// an unset field.
    /// </summary>
    public enum CallEvent
    {
        StatusChanged,
        Start,
        End,
        HangUp,
        NoAnswer,
        Busy,
        OverflowNoMembers,
        OverflowQueueFull,
        OverflowNoQualifiedMembers,
        MessageRecorded,
        AgentBusy,
        AgentNoAnswer,
        Coverage,
        AgentPaused,
        TaskEnd,
        MaxOverflowsReached,
        CallEnd,
        TransferOk,
        CancelTransfer,
        WrongNumber,
        NoFreeChannel,
        TransferMC,
        EndContactAgent,
        TaskStart
    }

    /// <summary>
    /// Values are explicit from 0 to 18, and None is 0 and so the default. A new status can take 19
    /// without shifting the others.
    /// </summary>
    public enum CallStatus
    {
        None = 0,
        Queue = 1,
        Speech = 2,
        TransferInquiry = 3,
        Scenario = 4,
        Connecting = 5,
        Ringing = 6,
        Task = 7,
        SpeechAndTask = 8,
        ReceivingFax = 9,
        TransferBacktalk = 10,
        ExternalDialing = 11,
        Parked = 12,
        NumberEntering = 13,
        ConnectingOutbound = 14,
        AutomaticAllocation = 15,
        InConference = 16,
        CallAcknowledge = 17,
        CallResultAcknowledge = 18,
    }

    public enum ObjectLockType
    {
        View,
        Edit,
        EditOrView,
        Delete
    }

    /// <summary>
    /// Codes are grouped in ranges: general actions at 1 to 32 and Custom at 99, then one block per
    /// object kind starting at 100 (agent), 200 (task), 300 (list), 400 (group), 500 (report) and
    /// 600 (job link). None takes 0 implicitly as the first member.
    /// </summary>
    public enum SupervisorAction
    {
        None,
        Login = 1,
        Logout = 2,
        ChangePassword = 3,
        CreateObject = 10,
        UpdateObject = 11,
        DeleteObject = 12,
        RunReport = 13,
        FindCall = 14,
        FindContact = 15,
        SendMessage = 16,
        ListenInCall = 17,
        RecordCall = 18,
        PlayRecording = 19,
        GetRecording = 20,
        DeleteRecording = 21,
        AcknowledgeAlarm = 22,
        DeleteAlarm = 23,
        ReloadAllProjects = 24,
        DownloadFile = 25,
        UploadFile = 26,
        ViewLogFile = 27,
        GetCallDetails = 28,
        GetCallAnnotations = 29,
        DisconnectWebConnection = 30,
        ImportTaskPackage = 31,
        StopReport = 32,

        Custom = 99,

        // Agent object actions
        Agent_Disconnect = 100,
        Agent_ListenIn = 101,
        Agent_SeeIn = 102,
        Agent_ViewSoftPhoneTrace = 103,
        Agent_AddMembership = 104,
        Agent_RemoveMembership = 105,
        Agent_ActivateMembership = 106,
        Agent_DeactivateMembership = 107,
        Agent_CreateAuthenticationToken = 108,
        Agent_DeleteAuthenticationToken = 109,
        Agent_UpdateAuthenticationToken = 110,

        // Task object actions
        Task_UpdateTask = 200,
        Task_CreatePackage = 201,
        Task_FindInterviews = 202,
        Task_GetInterviewsData = 203,
        Task_GetInterviewData = 204,
        Task_UpdateInterview = 205,
        Task_SetInterviewStatus = 206,
        Task_DeleteInterview = 207,
        Task_DeleteInterviews = 208,
        Task_Export = 209,
        Task_Reload = 210,
        Task_AddWebConnection = 211,
        Task_RemoveWebConnection = 212,
        Task_SetWebConnectionOnlineStatus = 213,
        Task_AddList = 214,
        Task_RemoveList = 215,

        // List object actions
        List_StartTelephony = 300,
        List_StopTelephony = 301,
        List_StartMailing = 302,
        List_StopMailing = 303,
        List_SwitchContactsFromWebToTelephony = 304,
        List_Export = 305,
        List_UpdateWithExternalData = 306,
        List_ContactSetField = 307,
        /// <summary>
        /// Names that share a value are one value at run time, so comparisons cannot tell them
        /// apart. A switch may hold only one case label for 307, and turning 307 back into a name
        /// gives just one of the three.
        /// </summary>
        List_ContactSetPriority = 307, // Duplicata
        List_ContactSetTimezone = 307, // Duplicata
        List_ContactSetCallNow = 308,
        List_ContactRecover = 309,
        List_ContactResetInterview = 310,
        List_ContactChangeMode = 311,
        List_ContactSetAppointment = 312,
        /// <summary>
        /// This name and List_ContactSetAppointment are the same value, so 312 alone cannot show
        /// which one was meant.
        /// </summary>
        List_ContactSetAppointmentAgent = 312, // Duplicata
        List_SendTestEmail = 313,
        // Group object actions
        Group_AddAgent = 400,
        Group_RemoveAgent = 401,
        Group_ActivateAgent = 402,
        Group_DeactivateAgent = 403,

        // Report object actions
        Report_GetWorkingCopy = 500,
        Report_Update = 501,

        // JobLink object actions
        JobLink_Start = 600,
        JobLink_Stop = 601
    }

    public enum TokenType : int
    {
        /// <summary>
        /// Invalid is -1 rather than 0, so a default-initialized TokenType reads as Session, not
        /// Invalid.
        /// </summary>
        Invalid = -1,
        Session = 0,
        Permanent = 1,
        ExternalSession = 2
    }
}
