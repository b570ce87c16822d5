using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// Which fields of the contacts are read anew from the list's external database; Fields names them for Specific.
    /// </summary>
    [DataContract]
    public class UpdateListContactsWithCurrentExternalDataOptions
    {
        [DataMember]
        public UpdateListWithCurrentExternalDataFieldUpdateType FieldUpdate { get; set; }

        [DataMember]
        public string[] Fields { get; set; }
    }

    /// <summary>
    /// Adds to the contact options which new external rows become contacts; MaxNewContacts bounds Limited.
    /// </summary>
    [DataContract]
    public class UpdateListWithCurrentExternalDataOptions : UpdateListContactsWithCurrentExternalDataOptions
    {
        [DataMember]
        public UpdateListWithCurrentExternalDataAddNewContactsType AddNewContacts { get; set; }

        [DataMember]
        public long MaxNewContacts { get; set; }
    }
}
