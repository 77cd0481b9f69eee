using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    public interface IMsftDisk
    {
        uint DiskNumber { get; }

        DiskBusType BusType { get; }

        ulong Size { get; }

        string Model { get; }

        string FriendlyName { get; }

        IMsftPartition GetFirstPartition();

        void Initialize();

        IMsftPartition CreatePartition();

        /// <summary>
        /// Creates a partition of the given size (or over all the free space) for the disk's partition style.
        /// </summary>
        IMsftPartition CreatePartition(bool useMaximumSize, Replay.Common.Contracts.Appliance.Physical.StorageObjects.PartitionStyle partitionStyle, ulong size, bool assignDriveLetter, bool isActive);

        IEnumerable<IMsftPartition> GetPartitions();

        void Clear();
    }
}
