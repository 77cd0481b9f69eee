using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The progress of an attachability check: its state and that of each instance checked.
    /// </summary>
    [DataContract(Name = "attachabilityCheckStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AttachabilityCheckStatus
    {
        public AttachabilityCheckStatus()
        {
            Instances = new List<InstanceCheckStatus>();
        }

        [DataMember(Name = "state")]
        public AttachabilityCheckState State { get; set; }

        [DataMember(Name = "instances")]
        public List<InstanceCheckStatus> Instances { get; set; }
    }
}
