using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Space of one repository file.
    /// </summary>
    [DataContract]
    public class RepositoryFileStats
    {
        public RepositoryFileStats()
        {
        }

        /// <summary>
        /// The space of a repository file as its dedupe file system reports it.
        /// </summary>
        public RepositoryFileStats(IFileSystemStatistics statistics)
        {
            TotalSectors = statistics.TotalSectors;
            AllocatedSectors = statistics.AllocatedSectors;
            SectorSize = statistics.SectorSize;
            TotalRecords = statistics.TotalRecords;
            AllocatedRecords = statistics.AllocatedRecords;
            FileSystemDeviceId = statistics.FileSystemDeviceId;
            TotalSize = statistics.TotalSectors * statistics.SectorSize;
            UsedSize = statistics.AllocatedSectors * statistics.SectorSize;
            FreeSize = TotalSize - UsedSize;
        }

        [DataMember]
        public ulong TotalSectors { get; set; }

        [DataMember]
        public ulong AllocatedSectors { get; set; }

        [DataMember]
        public ulong SectorSize { get; set; }

        [DataMember]
        public ulong TotalSize { get; set; }

        [DataMember]
        public ulong UsedSize { get; set; }

        [DataMember]
        public ulong FreeSize { get; set; }

        [DataMember]
        public ulong TotalRecords { get; set; }

        /// <summary>
        /// Gets or sets the records of the file that are in use (the highest record id handed out).
        /// </summary>
        [DataMember]
        public ulong AllocatedRecords { get; set; }

        /// <summary>
        /// Gets or sets the device id of the file system of the dedupe volume that the file holds.
        /// </summary>
        [DataMember]
        public ushort FileSystemDeviceId { get; set; }
    }
}
