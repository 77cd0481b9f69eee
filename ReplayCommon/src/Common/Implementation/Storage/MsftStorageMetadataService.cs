/*
 * Builds summaries of all disks from two WMI queries, one for partitions and one for disks, and
 * groups the partitions under their disks in memory. Each partition summary also carries its
 * volume's summary, found by a separate association query per partition. The result is kept under
 * a lock. GetMsftDisksSummary reads it on first use and returns a new collection object built from
 * the kept one on each call. ForceMsftDisksUpdate does the slow read outside the lock and only
 * swaps the result inside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// The disks of this machine with their partitions and volumes, read from the storage
    /// management API once and kept until ForceMsftDisksUpdate reads them again.
    /// </summary>
    public class MsftStorageMetadataService : IMsftStorageMetadataService
    {
        private readonly object _sync = new object();

        /// <summary>
        /// Null until the first read; after that it is replaced whole, never edited in place.
        /// </summary>
        private MsftDiskSummaryCollection _disks;

        public MsftDiskSummaryCollection GetMsftDisksSummary()
        {
            lock (_sync)
            {
                if (_disks == null)
                {
                    _disks = ReadDisks();
                }

                return new MsftDiskSummaryCollection(_disks);
            }
        }

        public void ForceMsftDisksUpdate()
        {
            // Reading before taking the lock keeps readers unblocked meanwhile; if two updates
            // overlap, the one that takes the lock last wins.
            var disks = ReadDisks();
            lock (_sync)
            {
                _disks = disks;
            }
        }

        private static MsftDiskSummaryCollection ReadDisks()
        {
            // All partitions are read once; a partition whose disk number matches no listed disk
            // appears under no disk.
            var partitions = MsftStorageObjectsProvider.Query("SELECT * FROM MSFT_Partition").Select(ToPartitionSummary).ToList();
            return new MsftDiskSummaryCollection(MsftStorageObjectsProvider.Query("SELECT * FROM MSFT_Disk").Select(disk =>
            {
                var number = Convert.ToUInt32(disk["Number"], CultureInfo.InvariantCulture);
                // Serial number and unique id lose surrounding whitespace, and missing ones become
                // empty strings.
                return new MsftDiskSummary
                {
                    DiskNumber = number,
                    IsSystem = Convert.ToBoolean(disk["IsSystem"], CultureInfo.InvariantCulture),
                    SerialNumber = ((string)disk["SerialNumber"] ?? string.Empty).Trim(),
                    UniqueId = ((string)disk["UniqueId"] ?? string.Empty).Trim(),
                    Size = Convert.ToUInt64(disk["Size"], CultureInfo.InvariantCulture),
                    PartitionSummaries = partitions.Where(p => p.DiskNumber == number).OrderBy(p => p.PartitionNumber).ToList()
                };
            }));
        }

        private static MsftPartitionSummary ToPartitionSummary(ManagementObject partition)
        {
            var summary = new MsftPartitionSummary
            {
                DiskNumber = Convert.ToUInt32(partition["DiskNumber"], CultureInfo.InvariantCulture),
                PartitionNumber = Convert.ToUInt32(partition["PartitionNumber"], CultureInfo.InvariantCulture),
                Size = Convert.ToUInt64(partition["Size"], CultureInfo.InvariantCulture),
                GptType = (string)partition["GptType"],
                AccessPaths = ((string[])partition["AccessPaths"] ?? new string[0]).ToList()
            };

            // A temporary partition wrapper runs the volume association query; a partition without
            // a volume gets a null VolumeSummary.
            var volume = new MsftPartition(partition, new MsftStorageObjectsProvider()).GetVolume();
            summary.VolumeSummary = volume == null ? null : volume.GetVolumeSummary();
            return summary;
        }
    }
}
