// Stand-in for the maker's ContactCenter.Enums: the result codes of the CCA server and the API.
namespace ContactCenter.Enums
{
    public enum ResultCode
    {
        OK = 0,
        Ok = 0,
        Success = 0,
        Failure = 1,
        UnordinaryError = 2,
        CommandError = 3,
        NoConnection = 4,
        Timeout = 5,
        Pending = 6,
        RequestHandled = 7,
        NoError_TaskMetadataWarning = 8,
        StatisticNotUpToDate = 9,
        InvalidToken = 101,
        AuthenticateFailed_InvalidToken = 102,
        InvalidParameter = 103,
        UnknownToken = 104,
        LicenseFailure = 105,
        WebServiceAccessNoRightToCommand = 106,
        RestrictionError = 107,
        RestrictionRequired = 108,
        WebServiceAccessDenied = 109,
        InvalidAction = 110,
        InvalidEvent = 111,
        InvalidObjectsList = 112,
        RequestNotAvailable = 113,
        QueryStatusUnavailable = 114,
        ObjectAlreadyExists = 204,
        ObjectNotFound = 205,
        NotFound = 206,
        ObjectRead_Failed = 207,
        ObjectUpdateOrDeleteFailed = 208,
        ObjectWasModified = 209,
        InconsistentObject = 210,
        ObjectIdUnknownOrNoRestrictions = 211,
        ResourceNotFound = 212,
        QuestionNotFound = 213,
        ObjectLocked = 214,
        ObjectNotLocked = 215,
        DownloadInProgress = 301,
        ReceivedExceededChunkSize = 302,
        ErroneousInterviewFormat_E023 = 401,
        ErrorUpdatingSurtFileInSurveyCenter = 402,
        ANORECInvalidData = 501,
        ANORECRecordingFileNotFound = 502,
        XMLFileNotCreatedBecauseAnnotationSourcesMissingOrDontMatchXMLInstanceRecordingIDIsZero = 503,
        ReportNotRun = 610,
    }

    public static class ResultCodeEnum
    {
        /// <summary>
        /// Reads a result code sent as a number or a name; anything else is UnordinaryError.
        /// </summary>
        public static ResultCode Parse(string value)
        {
            if (int.TryParse(value, out int n))
                return (ResultCode)n;
            return System.Enum.TryParse(value, true, out ResultCode rc) ? rc : ResultCode.UnordinaryError;
        }
    }
}
