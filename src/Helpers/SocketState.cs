/*
 * A socket's connection state in three steps, plus a data-contract record of host, port and
 * whether it is connected.
 */
using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    public enum SocketState
    {
        Disconnected,
        Connected,
        Ready
    }

    [DataContract]
    public class CcaSocketConfiguration
    {
        [DataMember]
        public string Host { get; set; }
        [DataMember]
        public int Port { get; set; }
        [DataMember]
        public bool Connected { get; set; }
    }
}
