// Stand-in for the maker's ContactCenter socket library: a contact of a calling list.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ContactCenter.Models.Shared
{
    [DataContract]
    public class ListContact
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long ListId { get; set; }

        [DataMember]
        public double Priority { get; set; }

        [DataMember]
        public bool CallNow { get; set; }

        [DataMember]
        public long CallNowAgentId { get; set; }

        [DataMember]
        public List<Field> Fields { get; set; }

        [DataMember]
        public AppointmentData Appointment { get; set; }

        [DataContract]
        public class Field
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string Value { get; set; }
        }

        /// <summary>
        /// A call back planned for the contact; Manual when a person set it rather than the dialing rules.
        /// </summary>
        [DataContract]
        public class AppointmentData
        {
            [DataMember]
            public DateTime Time { get; set; }

            [DataMember]
            public long AgentId { get; set; }

            [DataMember]
            public bool Manual { get; set; }
        }

        /// <summary>
        /// Matches when all (Or: any) of the conditions and nested conditions match; fields are contact fields, Id, ListId, Priority and CallNow.
        /// </summary>
        [DataContract]
        public class FindContactNestedCondition
        {
            [DataMember]
            public bool Or { get; set; }

            [DataMember]
            public List<FindCondition> Conditions { get; set; }

            [DataMember]
            public List<FindContactNestedCondition> NestedConditions { get; set; }
        }
    }

    /// <summary>
    /// The role a field plays in a calling list's settings; SetListContactsSpecialField writes the field holding the role.
    /// </summary>
    public enum ListFieldRoleSetting
    {
        None,
        Name,
        PhoneNumber,
        Email,
        TimeZone,
        Language
    }
}
