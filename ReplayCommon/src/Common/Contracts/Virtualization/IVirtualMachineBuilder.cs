using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VolumesAndDisksWorker;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Writes a machine's volumes and disks into a virtual machine on its target: the volumes and disks are added,
    /// told which blocks and sectors to copy from where, prepared, then written in the background
    /// (<see cref="WorkerTask"/>, one task per volume and disk). Each volume and disk keeps a custom metadata text
    /// (what the last export wrote), so a later export copies only what changed.
    /// </summary>
    public interface IVirtualMachineBuilder : IDisposable
    {
        ulong TotalBytesToProcess { get; }

        ulong TotalBytesProcessed { get; }

        IDictionary<VolumeName, VolumeExportStatus> VolumesStatus { get; }

        Task WorkerTask { get; }

        void AddVolume(IVolumeMetadata volumeMetadata);

        void AddDisk(IDiskMetadata diskMetadata);

        string GetVolumeCustomMetadata(IVolumeMetadata volumeMetadata);

        string GetDiskCustomMetadata(IDiskMetadata diskMetadata);

        void SetVolumeCustomMetadata(IVolumeMetadata volumeMetadata, string customMetadata);

        void SetDiskCustomMetadata(IDiskMetadata diskMetadata, string customMetadata);

        void SetVolumeBlocksToCopy(IVolumeMetadata volumeMetadata, ISourceVolume source, IBitmap blocksToCopy);

        void SetDiskSectorsToCopy(IDiskMetadata diskMetadata, bool recreateDisk, ISourceDisk source, IBitmap sectorsToCopy);

        /// <summary>Deletes the disks a crashed export left half written, so they are exported again whole.</summary>
        void DeleteCorruptedDisks();

        void ClearSnapshot();

        void TakeSnapshot();

        void Prepare();

        void Start();

        Task GetVolumeWorkerTask(IVolumeMetadata volumeMetadata);

        Task GetDiskWorkerTask(IDiskMetadata diskMetadata);

        AggregateException GetFaultExceptions();

        void CorrectDiskGeometryOnMasterBootRecord(IDiskMetadata diskMetadata);

        void AddMasterBootRecord(IDiskMetadata diskMetadata);

        void CorrectDiskGeometryOnBootSector(IVolumeMetadata volumeMetadata, VolumeName mountPoint);

        /// <summary>Writes the changed blocks of <paramref name="source"/> (post-processing of the exported system) into the volume, but for the byte ranges given.</summary>
        void WritePostProcessingChangesToVolume(IVolumeMetadata volumeMetadata, ISourceVolume source, IEnumerable<Tuple<ulong, ulong>> excludedByteRanges, IBitmap changedBlocks);

        /// <summary>Removes the machine with its disks from the target.</summary>
        void RemoveMachine();
    }
}
