using System.Runtime.Serialization;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// The folder that holds a backup of the services' configuration.
    /// </summary>
    [DataContract]
    public class ConfigurationBackupLocation
    {
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Whether a backup already in the folder may be replaced.
        /// </summary>
        [DataMember]
        public bool OverwriteIfExists { get; set; }
    }
}
