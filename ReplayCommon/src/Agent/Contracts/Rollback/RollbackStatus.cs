using System.Collections.Generic;
using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// The progress of a whole rollback on an agent: its state and the status of each volume and disk.
    /// </summary>
    [DataContract(Name = "rollbackStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackStatus
    {
        public RollbackStatus()
        {
            VolumeStatuses = new VolumeRollbackStatusCollection();
            DiskStatuses = new DiskRollbackStatusCollection();
        }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }

        [DataMember(Name = "volumeStatuses")]
        public VolumeRollbackStatusCollection VolumeStatuses { get; set; }

        [DataMember(Name = "diskStatuses")]
        public DiskRollbackStatusCollection DiskStatuses { get; set; }
    }
}
