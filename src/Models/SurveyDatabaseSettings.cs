using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// Database of a survey's interview data; the password comes encrypted with the caller's RSA public key.
    /// </summary>
    [DataContract]
    public class SurveyDatabaseSettings
    {
        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public string Database { get; set; }

        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }
    }
}
