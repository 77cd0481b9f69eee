/*
 * Wraps one MSFT_Disk management object and changes the disk by invoking its methods through
 * MsftStorageObjectsProvider. The properties read the values held in the wrapped object, and
 * nothing here reads them again after a method call. Partitions are not kept, and each request
 * asks the provider again for the partitions of this disk number. Both CreatePartition overloads
 * look up the new partition by the number that WMI returns in CreatedPartition. If WMI returns
 * none, they fall back to the lowest-numbered partition.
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
    /// An MSFT_Disk.
    /// </summary>
    internal sealed class MsftDisk : IMsftDisk
    {
        private const ushort GptPartitionStyle = 2;

        /// <summary>
        /// Sent as MbrType for partitions on disks that are not GPT.
        /// </summary>
        private const ushort IfsMbrType = 7;

        /// <summary>
        /// Sent as GptType for partitions on GPT disks.
        /// </summary>
        private const string BasicDataGptType = "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";

        private readonly ManagementObject _disk;

        private readonly MsftStorageObjectsProvider _provider;

        public MsftDisk(ManagementObject disk, MsftStorageObjectsProvider provider)
        {
            _disk = disk;
            _provider = provider;
        }

        public uint DiskNumber
        {
            // Every lookup of partitions of this disk goes through this number.
            get { return Convert.ToUInt32(_disk["Number"], CultureInfo.InvariantCulture); }
        }

        public DiskBusType BusType
        {
            get { return (DiskBusType)Convert.ToUInt16(_disk["BusType"], CultureInfo.InvariantCulture); }
        }

        public ulong Size
        {
            get { return Convert.ToUInt64(_disk["Size"], CultureInfo.InvariantCulture); }
        }

        public string Model
        {
            // A missing model reads as an empty string, never null.
            get { return (string)_disk["Model"] ?? string.Empty; }
        }

        public string FriendlyName
        {
            get { return (string)_disk["FriendlyName"] ?? string.Empty; }
        }

        /// <summary>
        /// The partition with the lowest number; a disk without partitions fails with MsftException.
        /// </summary>
        public IMsftPartition GetFirstPartition()
        {
            // Ordering by number makes the choice independent of the order in which the provider
            // lists the partitions.
            var first = _provider.GetPartitionsOfDisk(DiskNumber).OrderBy(p => p.PartitionNumber).FirstOrDefault();
            if (first == null)
            {
                throw new MsftException(string.Format(CultureInfo.InvariantCulture, "Disk {0} has no partitions.", DiskNumber));
            }

            return first;
        }

        /// <summary>
        /// Initializes the raw disk as a GPT disk.
        /// </summary>
        public void Initialize()
        {
            // The disk is set up with the partition style this class names GPT; any later
            // partition then takes the GPT branch of CreatePartition when the caller passes Gpt.
            MsftStorageObjectsProvider.Invoke(_disk, "Initialize", new Dictionary<string, object> { { "PartitionStyle", GptPartitionStyle } });
        }

        /// <summary>
        /// Creates one partition over all the free space of the disk.
        /// </summary>
        public IMsftPartition CreatePartition()
        {
            var result = MsftStorageObjectsProvider.Invoke(_disk, "CreatePartition", new Dictionary<string, object> { { "UseMaximumSize", true } });
            var created = result["CreatedPartition"] as ManagementBaseObject;
            // With no CreatedPartition object in the output, the lowest-numbered partition is
            // answered, and MsftException is thrown if the disk shows none.
            if (created == null)
            {
                return GetFirstPartition();
            }

            var partitionNumber = Convert.ToUInt32(created["PartitionNumber"], CultureInfo.InvariantCulture);
            // First throws InvalidOperationException if the provider does not list a partition
            // with the returned number.
            return _provider.GetPartitionsOfDisk(DiskNumber).First(p => p.PartitionNumber == partitionNumber);
        }

        /// <summary>
        /// Creates a partition: of the given size or over all the free space; on an MBR disk an NTFS (IFS) one that
        /// can be made active, on a GPT disk a basic data one.
        /// </summary>
        public IMsftPartition CreatePartition(bool useMaximumSize, Replay.Common.Contracts.Appliance.Physical.StorageObjects.PartitionStyle partitionStyle, ulong size, bool assignDriveLetter, bool isActive)
        {
            // AssignDriveLetter is always sent; only one of UseMaximumSize and Size follows, so
            // size is ignored when useMaximumSize is true.
            var parameters = new Dictionary<string, object> { { "AssignDriveLetter", assignDriveLetter } };
            if (useMaximumSize)
            {
                parameters.Add("UseMaximumSize", true);
            }
            else
            {
                parameters.Add("Size", size);
            }

            // Every style other than Gpt takes the MBR branch, and isActive is sent only there, so
            // it has no effect on GPT disks.
            if (partitionStyle == Replay.Common.Contracts.Appliance.Physical.StorageObjects.PartitionStyle.Gpt)
            {
                parameters.Add("GptType", BasicDataGptType);
            }
            else
            {
                parameters.Add("MbrType", IfsMbrType);
                parameters.Add("IsActive", isActive);
            }

            var result = MsftStorageObjectsProvider.Invoke(_disk, "CreatePartition", parameters);
            var created = result["CreatedPartition"] as ManagementBaseObject;
            if (created == null)
            {
                return GetFirstPartition();
            }

            var partitionNumber = Convert.ToUInt32(created["PartitionNumber"], CultureInfo.InvariantCulture);
            return _provider.GetPartitionsOfDisk(DiskNumber).First(p => p.PartitionNumber == partitionNumber);
        }

        public IEnumerable<IMsftPartition> GetPartitions()
        {
            // The list is built at once, ordered by partition number, so later partition changes
            // do not show in it.
            return _provider.GetPartitionsOfDisk(DiskNumber).OrderBy(p => p.PartitionNumber).ToList();
        }

        /// <summary>
        /// Removes every partition and its data (OEM partitions too).
        /// </summary>
        public void Clear()
        {
            // After this the disk has no partitions, so GetFirstPartition throws until a partition
            // is created again.
            MsftStorageObjectsProvider.Invoke(_disk, "Clear", new Dictionary<string, object> { { "RemoveData", true }, { "RemoveOEM", true } });
        }
    }
}
