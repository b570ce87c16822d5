using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// External database of a calling list; the password comes encrypted with the caller's RSA public key.
    /// </summary>
    [DataContract]
    public class ListDatabaseSettings
    {
        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public string Database { get; set; }

        [DataMember]
        public string Table { get; set; }

        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }
    }
}
