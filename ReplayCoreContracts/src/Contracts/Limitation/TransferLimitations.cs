using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// How many snapshots a day an edition takes of a machine.
    /// </summary>
    [DataContract(Name = "transferLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "maxSnapshotsPerDay")]
        public uint MaxSnapshotsPerDay { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
