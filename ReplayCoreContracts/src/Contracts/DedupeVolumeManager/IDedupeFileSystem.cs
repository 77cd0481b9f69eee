/*
 * Contract for one file system of a dedupe volume: it reports its size, record geometry and
 * timestamps, links back to its volume and descriptor, and can be mounted, unmounted, switched
 * between mount modes or reformatted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// One file system (a data and a metadata folder) of a dedupe volume.
    /// </summary>
    public interface IDedupeFileSystem
    {
        IDedupeVolume Volume { get; }

        bool IsMounted { get; }

        string Label { get; }

        FileSystemDescriptor Descriptor { get; }

        ushort FileSystemDeviceId { get; }

        ulong TotalSectors { get; }

        ulong TotalRecords { get; }

        ulong Size { get; }

        ulong AverageRecordSize { get; }

        ulong SectorSize { get; }

        DateTime Created { get; }

        DateTime Mounted { get; }

        DateTime Unmounted { get; }

        FileSystemMountMode MountMode { get; }

        void Reformat();

        void Unmount();

        void Mount();

        void SetMode(FileSystemMountMode mode);

        /// <summary>
        /// The caller owns and supplies the list that receives the RPFS file ids found.
        /// </summary>
        void ScanForRpfsFileIds(LinkedList<ulong> rpfsFileIds);
    }
}
