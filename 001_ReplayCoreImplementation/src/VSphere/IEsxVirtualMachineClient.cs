using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using VimApi;
using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;

namespace Replay.Core.Implementation.VSphere
{
    /// <summary>
    /// One ESXi virtual machine as its agent's client works with it: through its server (snapshots, changed blocks,
    /// power) and through the virtual disk library (its disks and volumes).
    /// </summary>
    public interface IEsxVirtualMachineClient : IVMProxyProcessDescriptor, IDisposable
    {
        IVddkApi VddkApi { get; }

        /// <summary>
        /// Name of the snapshot backups are read from: the machine's agent id.
        /// </summary>
        string SnapshotName { get; }

        /// <summary>
        /// The virtual machine, found on its server by the agent's host URI (checking that it is paired with this
        /// Core unless <paramref name="ignorePairing"/> is set).
        /// </summary>
        IEsxVirtualMachine GetVirtualMachine(bool ignorePairing = false);

        IEsxServerInternal GetEsxServer();

        bool Shutdown(CancellationToken cancellationToken);

        void StartPowerOn();

        void PrepareForBackupOrRestore(TimeSpan takeSnapshotTimeout, TimeSpan cleanSnapshotTimeout, ShadowCopyType shadowCopyType, CancellationToken cancellationToken);

        void EndBackupOrRestore(CancellationToken cancellationToken, TimeSpan timeout = new TimeSpan(), bool exitProcess = false);

        VolumeSnapshotInfoDictionary GetVolumeSnapshotInfo(CancellationToken cancellationToken);

        IEnumerable<VirtualDisk> GetVirtualDisks(bool fromSnapshot = false);

        EsxVolumeMetadata ReadVolumeMetadata(VolumeName volumeName, CancellationToken cancellationToken);

        EsxVolumeMetadataCollection ReadVolumesMetadata(CancellationToken cancellationToken);

        EsxVolumeMetadataCollection GetCachedVolumesMetadata();

        void ClearCachedVolumesMetadata();

        Bitmap GetVolumeAllocatedBlocks(EsxVolumeMetadata volumeMetadata);

        Bitmap GetVolumeChangedBlocks(EsxVolumeMetadata volumeMetadata, string changeId = null);

        Bitmap GetDiskChangedBlocks(DiskName disk, string changeId = null);

        void FillDiskMetadataSectors(EsxVolumeMetadata esxVolumeMetadata, VolumePhysicalDisk diskInfo, CancellationToken cancellationToken);

        void ConsolidateDisks(Action<int, int> callback, CancellationToken cancellationToken);

        IEsxVolumeReaderWriter CreateVolumeReaderWriter(VolumeName volumeName, CancellationToken cancellationToken, bool isReadOnly = true);

        IEsxVirtualDiskReaderWriter CreateDiskReaderWriter(DiskName diskName, CancellationToken cancellationToken, bool isReadOnly = true);

        /// <summary>
        /// Parameters for the virtual disk library to reach the machine (its server, login and thumbprint).
        /// </summary>
        ConnectParameters CreateConnectionParameters();

        bool IsAnyUserSnapshot();

        uint GetEpoch();

        void SetEpoch(uint value);
    }
}
