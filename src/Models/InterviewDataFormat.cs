/*
 * Names the encoding of the interview bytes passed to AddOrUpdateInterview.
 */
namespace CcaAPI.Models
{
    public enum InterviewDataFormat
    {
        Dat,
        Xml
    }
}
