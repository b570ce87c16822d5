using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// A resource file attached to the survey of a survey task.
    /// </summary>
    [DataContract]
    public class ResourceInformation
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public uint Checksum { get; set; }
    }
}
