using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// A virtual machine of a Hyper-V cluster that owns shared virtual disks, with the volumes it
    /// sees on them.
    /// </summary>
    public class HyperVSharedVirtualDiskOwnerInfo
    {
        public HyperVSharedVirtualDiskOwnerInfo()
        {
            DeviceAsVolumes = new List<VolumeName>();
        }

        public Guid VirtualMachineAgentId { get; set; }

        /// <summary>
        /// Whether the virtual machine is protected by this Core.
        /// </summary>
        public bool IsProtected { get; set; }

        public List<VolumeName> DeviceAsVolumes { get; set; }
    }
}
