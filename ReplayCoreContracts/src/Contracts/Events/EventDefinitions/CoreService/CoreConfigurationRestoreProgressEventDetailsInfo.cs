using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    /// <summary>
    /// The service whose configuration is being restored and how far the restore is, in percent.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class CoreConfigurationRestoreProgressEventDetailsInfo : EventDetailsInfo
    {
        public CoreConfigurationRestoreProgressEventDetailsInfo()
        {
        }

        public CoreConfigurationRestoreProgressEventDetailsInfo(string serviceName, uint progress)
        {
            ServiceName = serviceName;
            Progress = progress;
        }

        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public uint Progress { get; set; }
    }
}
