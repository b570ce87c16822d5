// Stand-in for the maker's ContactCenter socket library: what the server logged of one call.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    [DataContract]
    public class CallDetails
    {
        [DataMember]
        public StatCall Call { get; set; }

        [DataMember]
        public List<Step> Steps { get; set; }

        [DataMember]
        public List<long> RecordingIds { get; set; }

        [DataContract]
        public class Step
        {
            [DataMember]
            public DateTime Time { get; set; }

            [DataMember]
            public string Event { get; set; }

            [DataMember]
            public long AgentId { get; set; }
        }
    }
}
