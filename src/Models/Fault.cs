using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// Detail of the typed faults that operations declaring FaultContract(typeof(Fault)) send.
    /// </summary>
    [DataContract]
    public class Fault
    {
        public Fault(string code, string message, string details)
        {
            Code = code;
            Message = message;
            Details = details;
        }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Details { get; set; }
    }
}
