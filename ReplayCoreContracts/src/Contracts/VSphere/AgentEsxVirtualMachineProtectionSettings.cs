using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Protection settings of an ESXi virtual machine agent.
    /// </summary>
    [DataContract(Name = "agentEsxVirtualMachineProtectionSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentEsxVirtualMachineProtectionSettings
    {
        public AgentEsxVirtualMachineProtectionSettings()
        {
            AllowInvalidUsedCapacityTransfer = true;
            KnownVolumeNames = new VolumeNameCollection();
        }

        /// <summary>
        /// BIOS uuid of the virtual machine.
        /// </summary>
        [DataMember]
        public string VirtualMachineId { get; set; }

        /// <summary>
        /// True if auto-protection added the virtual machine.
        /// </summary>
        [DataMember]
        public bool IsAutoProtected { get; set; }

        /// <summary>
        /// Whether user snapshots may be deleted to enable or reset changed block tracking.
        /// </summary>
        [DataMember]
        public bool AllowDeleteUserSnapshots { get; set; }

        /// <summary>
        /// Whether backups take quiesced (application consistent) snapshots.
        /// </summary>
        [DataMember]
        public bool AllowQuiescedSnapshots { get; set; }

        /// <summary>
        /// Whether a volume whose used capacity could not be read is transferred whole.
        /// </summary>
        [DataMember]
        public bool AllowInvalidUsedCapacityTransfer { get; set; }

        /// <summary>
        /// Capacities of the disks when changed block tracking was last reset for them.
        /// </summary>
        [DataMember]
        public VirtualDiskCapacitiesCollection VirtualDiskCapacities { get; set; }

        /// <summary>
        /// Volumes auto-protection has already seen.
        /// </summary>
        [DataMember]
        public VolumeNameCollection KnownVolumeNames { get; set; }
    }
}
