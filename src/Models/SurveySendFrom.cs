
/*
 * Lists two possible send sources for a survey: a tablet or this API.
 */
namespace CcaAPI.Models
{
    public enum SurveySendFrom
    {
        FromTablet,
        FromCCAAPI
    }
}
