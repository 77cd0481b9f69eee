using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration
{
    /// <summary>
    /// A replication partner and whether it is a source (master) or target (slave) Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ReplicationEventDetailsInfo : EventDetailsInfo
    {
        public ReplicationEventDetailsInfo()
        {
        }

        public ReplicationEventDetailsInfo(string remoteSlaveCoreName)
        {
            RemoteSlaveCoreName = remoteSlaveCoreName;
        }

        [DataMember]
        public EventScope EventScope { get; set; }
    }
}
