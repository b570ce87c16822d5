using ContactCenter.Enums;
using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// State of a file held behind a data token in the file cache.
    /// </summary>
    [DataContract]
    public class DataTokenInfo
    {
        [DataMember]
        public string DataToken { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public short Progress { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public ResultCode ResultCode { get; set; }
    }
}
