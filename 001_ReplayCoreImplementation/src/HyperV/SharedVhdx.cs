using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Implementation.HyperV
{
    /// <summary>
    /// A shared virtual disk found among the protected virtual machines of a Hyper-V cluster: the
    /// volumes on it and the machines that use it.
    /// </summary>
    public class SharedVhdx
    {
        public SharedVhdx()
        {
            VolumesOnDisk = new VolumeNameCollection();
            VirtualMachinesWithSharedVhdx = new List<Guid>();
        }

        public SharedVhdx(Guid virtualDiskId, string virtualDiskPath)
            : this()
        {
            VirtualDiskId = virtualDiskId;
            VirtualDiskPath = virtualDiskPath;
        }

        public Guid VirtualDiskId { get; set; }

        public string VirtualDiskPath { get; set; }

        public VolumeNameCollection VolumesOnDisk { get; private set; }

        public List<Guid> VirtualMachinesWithSharedVhdx { get; private set; }
    }
}
