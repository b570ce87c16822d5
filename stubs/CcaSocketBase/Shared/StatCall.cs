// Stand-in for the maker's ContactCenter socket library: a logged call and a call in progress.
using System;
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    [DataContract]
    public class StatCall
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long AgentId { get; set; }

        [DataMember]
        public long ListId { get; set; }

        [DataMember]
        public long ContactId { get; set; }

        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        /// <summary>Seconds.</summary>
        [DataMember]
        public int Duration { get; set; }

        [DataMember]
        public int CallResult { get; set; }
    }

    [DataContract]
    public class StatLiveCall
    {
        [DataMember]
        public long CallId { get; set; }

        [DataMember]
        public long AgentId { get; set; }

        [DataMember]
        public long TaskId { get; set; }

        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public DateTime Start { get; set; }
    }
}
