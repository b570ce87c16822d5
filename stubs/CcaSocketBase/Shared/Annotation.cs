// Stand-in for the maker's ContactCenter socket library: annotations that mark a stretch of a call's recording.
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    /// <summary>
    /// Who set an annotation; recording file names carry these in value order as suffixes.
    /// </summary>
    public enum AnnotationSource
    {
        Agent,
        AutoEncryption,
        Script,
        EditTool
    }

    /// <summary>
    /// Start and Length are milliseconds from the start of the recording; Id 0 saves a new annotation.
    /// </summary>
    [DataContract]
    public class Annotation
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long CallId { get; set; }

        [DataMember]
        public long RecordingId { get; set; }

        [DataMember]
        public AnnotationSource Source { get; set; }

        [DataMember]
        public long AgentId { get; set; }

        [DataMember]
        public long Start { get; set; }

        [DataMember]
        public long Length { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
