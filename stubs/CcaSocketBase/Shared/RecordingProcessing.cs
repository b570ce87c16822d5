// Stand-in for the maker's ContactCenter socket library: recording requests and the speech jobs that process recordings.
using System;
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    /// <summary>
    /// Original plays the file as recorded, Copy a copy with the annotations applied, Jumbled a copy whose annotated stretches are scrambled.
    /// </summary>
    public enum RecordingRequestType
    {
        Original,
        Copy,
        Jumbled
    }

    [DataContract]
    public class RecordingProcessingStatus
    {
        [DataMember]
        public long CallId { get; set; }

        [DataMember]
        public long RecordingId { get; set; }

        [DataMember]
        public long JobLinkId { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public DateTime Updated { get; set; }
    }

    [DataContract]
    public class RecordingProcessingJobLinkState
    {
        [DataMember]
        public long JobLinkId { get; set; }

        [DataMember]
        public bool Running { get; set; }

        [DataMember]
        public long Processed { get; set; }

        [DataMember]
        public long Pending { get; set; }
    }

    /// <summary>
    /// ListJob runs a JobLink (list jobs), SpeechJob a SpeechJobLink.
    /// </summary>
    public enum JobType
    {
        ListJob,
        SpeechJob
    }

    [DataContract]
    public class JobInstance
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public JobType JobType { get; set; }

        [DataMember]
        public long JobLinkId { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime? End { get; set; }

        [DataMember]
        public string Result { get; set; }
    }
}
