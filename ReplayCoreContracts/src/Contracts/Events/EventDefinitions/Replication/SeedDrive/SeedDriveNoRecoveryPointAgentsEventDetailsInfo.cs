using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive
{
    /// <summary>
    /// The machines that were left out of a seed drive because they have no recovery points.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class SeedDriveNoRecoveryPointAgentsEventDetailsInfo : EventDetailsInfo
    {
        public SeedDriveNoRecoveryPointAgentsEventDetailsInfo()
        {
        }

        public SeedDriveNoRecoveryPointAgentsEventDetailsInfo(string agentNames)
        {
            AgentNames = agentNames;
        }

        [DataMember]
        public string AgentNames { get; set; }
    }
}
