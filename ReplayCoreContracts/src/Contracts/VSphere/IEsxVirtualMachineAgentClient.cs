using System;
using System.Threading;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// The client of an ESXi virtual machine agent: the virtual machine reached through its server's web service and
    /// its disks through the virtual disk library, with no agent software inside the guest.
    /// </summary>
    public interface IEsxVirtualMachineAgentClient : IAgentClient
    {
        /// <summary>
        /// The guest's address as its tools report it.
        /// </summary>
        string Ip { get; }

        bool IsLogTruncationSupported { get; }

        /// <summary>
        /// True if vSphere reports that the machine's snapshot disks need consolidation.
        /// </summary>
        bool IsConsolidationNeeded { get; }

        EsxVolumeMetadataCollection GetCachedVolumesMetadata();

        /// <summary>
        /// Volumes on disks that are on NFS datastores; null if the volumes can't be read.
        /// </summary>
        VolumeNameCollection GetVolumesResidingOnNfs();

        void SetVMProxyProcessDescriptionForClient(VMProxyProcessDescription proxyProcessDescription);

        ITransferAgentClient GetTransferAgentClient(VMProxyProcessDescription proxyProcessDescription);

        void ConsolidateDisks(Action<int, int> progressCallback, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the snapshot the disks are read from (and checks the disk chain, changed block tracking and the datastore's free space).
        /// </summary>
        void PrepareForBackupOrRestore(TimeSpan takeSnapshotTimeout, TimeSpan cleanSnapshotTimeout, ShadowCopyType shadowCopyType, CancellationToken cancellationToken);

        /// <summary>
        /// Removes the snapshot and unlocks the machine.
        /// </summary>
        void EndBackupOrRestore(TimeSpan cleanSnapshotTimeout, CancellationToken cancellationToken);

        void PowerOn(CancellationToken cancellationToken);

        /// <summary>
        /// Shuts the machine down; true if it was powered off already.
        /// </summary>
        bool Shutdown(CancellationToken cancellationToken);
    }
}
