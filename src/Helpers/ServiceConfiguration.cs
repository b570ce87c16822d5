/*
 * Load builds the settings in one pass, taking each key from appSettings and using a fixed default
 * whenever the key is absent.
 */
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// Settings read from the host's appSettings. The service password is kept out of the contract.
    /// </summary>
    [DataContract]
    public class ServiceConfiguration
    {
        [DataMember]
        public string CcaServerHost { get; set; }
        [DataMember]
        public int CcaServerPort { get; set; }
        [DataMember]
        public long ServiceAgentId { get; set; }
        public string ServicePassword { get; set; }
        [DataMember]
        public string ServiceModule { get; set; }
        [DataMember]
        public string FileCacheFolder { get; set; }

        public static ServiceConfiguration Load()
        {
            var settings = ConfigurationManager.AppSettings;
            return new ServiceConfiguration
            {
                CcaServerHost = settings["CcaServerHost"] ?? "127.0.0.1",
                CcaServerPort = int.Parse(settings["CcaServerPort"] ?? "7000"),
                ServiceAgentId = long.Parse(settings["ServiceAgentId"] ?? "0"),
                ServicePassword = settings["ServicePassword"] ?? "",
                ServiceModule = settings["ServiceModule"] ?? "CcaAPI",
                FileCacheFolder = settings["FileCacheFolder"] ?? Path.Combine(TempFiles.Folder, "FileCache")
            };
        }
    }
}
