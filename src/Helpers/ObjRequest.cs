/*
 * Plain data holder pairing a long qid with a string otype.
 */
namespace CcaAPI.Helpers
{
    public class ObjRequest
    {
        public long qid { get; set; }
        public string otype { get; set; }
    }
}
