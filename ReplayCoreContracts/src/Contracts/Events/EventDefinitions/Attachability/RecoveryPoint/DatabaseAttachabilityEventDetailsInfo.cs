using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    /// <summary>
    /// The details of the events of the attachability check of one database of a recovery point.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class DatabaseAttachabilityEventDetailsInfo : EventDetailsInfo
    {
        public DatabaseAttachabilityEventDetailsInfo()
        {
        }

        public DatabaseAttachabilityEventDetailsInfo(string databaseName, string instanceName, string recoveryPointName)
        {
            DatabaseName = databaseName;
            InstanceName = instanceName;
            RecoveryPointName = recoveryPointName;
        }

        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public string RecoveryPointName { get; set; }
    }
}
