using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    /// <summary>
    /// Where the Core configuration was backed up, and why the backup failed or was skipped.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class CoreConfigurationBackupEventDetailsInfo : EventDetailsInfo
    {
        public CoreConfigurationBackupEventDetailsInfo()
        {
        }

        public CoreConfigurationBackupEventDetailsInfo(string locations)
        {
            Locations = locations;
        }

        public CoreConfigurationBackupEventDetailsInfo(string locations, string reason)
            : this(locations)
        {
            Reason = reason;
        }

        [DataMember]
        public string Locations { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
