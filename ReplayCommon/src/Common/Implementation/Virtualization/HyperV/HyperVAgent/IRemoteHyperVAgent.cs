using System;
using System.Threading;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// The agent the Core runs on a Hyper-V host: the virtual appliance's machine, its disks, the free space of a folder.
    /// </summary>
    public interface IRemoteHyperVAgent : IDisposable
    {
        /// <summary>
        /// Attaches to the virtual machine whose BIOS serial number is given.
        /// </summary>
        RemoteHyperVVirtualMachineResponse AttachToExistingVirtualMachine(string biosSerialNumber, HyperVExtendedParameters extendedParameters, CancellationToken cancellationToken);

        VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance(CancellationToken cancellationToken);

        VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations(VirtualApplianceDisksInStorageLocationsRequest request, CancellationToken cancellationToken);

        ulong GetFreeSpace(string folderPath, CancellationToken cancellationToken);
    }
}
