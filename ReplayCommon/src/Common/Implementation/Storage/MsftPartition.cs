/*
 * Wraps one MSFT_Partition management object; properties read the values held in it. Each method
 * that changes the partition invokes a WMI method on it and then calls Refresh. Refresh reads the
 * object again, so later property reads, such as DriveLetter, see the change. Disk and GetVolume
 * ask WMI again each time: Disk through the provider by disk number, GetVolume through an
 * association query on the partition's ObjectId.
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
    /// An MSFT_Partition.
    /// </summary>
    internal sealed class MsftPartition : IMsftPartition
    {
        private readonly MsftStorageObjectsProvider _provider;

        private ManagementObject _partition;

        public MsftPartition(ManagementObject partition, MsftStorageObjectsProvider provider)
        {
            _partition = partition;
            _provider = provider;
        }

        public uint PartitionNumber
        {
            get { return Convert.ToUInt32(_partition["PartitionNumber"], CultureInfo.InvariantCulture); }
        }

        public char DriveLetter
        {
            get
            {
                var value = _partition["DriveLetter"];
                // A null value comes back as '\0', which the class treats as having no drive
                // letter.
                return value == null ? '\0' : Convert.ToChar(value, CultureInfo.InvariantCulture);
            }
        }

        public IMsftDisk Disk
        {
            get { return _provider.GetDiskByNumber(Convert.ToUInt32(_partition["DiskNumber"], CultureInfo.InvariantCulture)); }
        }

        public IList<string> AccessPaths
        {
            // A new list on each read; a missing value gives an empty list, and editing the list
            // does not change the partition.
            get { return ((string[])_partition["AccessPaths"] ?? new string[0]).ToList(); }
        }

        public string GptType
        {
            get { return (string)_partition["GptType"]; }
        }

        public ulong Size
        {
            get { return Convert.ToUInt64(_partition["Size"], CultureInfo.InvariantCulture); }
        }

        public bool IsOnline
        {
            get { return Convert.ToBoolean(_partition["IsOnline"], CultureInfo.InvariantCulture); }
        }

        public void AddAccessPath(string accessPath)
        {
            MsftStorageObjectsProvider.Invoke(_partition, "AddAccessPath", new Dictionary<string, object> { { "AccessPath", accessPath } });
            Refresh();
        }

        public void RemoveAccessPath(string accessPath)
        {
            MsftStorageObjectsProvider.Invoke(_partition, "RemoveAccessPath", new Dictionary<string, object> { { "AccessPath", accessPath } });
            Refresh();
        }

        /// <summary>
        /// Lets the system give the partition the next free drive letter, and answers its root ("E:\").
        /// </summary>
        public string AssignDriveLetter()
        {
            // AddAccessPath is called with AssignDriveLetter instead of a path. The letter is read
            // after the refresh, so a partition left without one answers null, and letter E gives
            // "E:\".
            MsftStorageObjectsProvider.Invoke(_partition, "AddAccessPath", new Dictionary<string, object> { { "AssignDriveLetter", true } });
            Refresh();
            return DriveLetter == '\0' ? null : DriveLetter + @":\";
        }

        public void RemoveDriveLetter()
        {
            // Without a letter nothing is invoked; otherwise the removal also refreshes the object
            // through RemoveAccessPath.
            if (DriveLetter != '\0')
            {
                RemoveAccessPath(DriveLetter + @":\");
            }
        }

        public void DisableDefaultDriveLetter()
        {
            // NoDefaultDriveLetter keeps the system from giving the partition a letter on its own
            // later.
            MsftStorageObjectsProvider.Invoke(_partition, "Set", new Dictionary<string, object> { { "NoDefaultDriveLetter", true } });
            Refresh();
        }

        /// <summary>
        /// The volume on the partition; null when it has none.
        /// </summary>
        public IMsftVolume GetVolume()
        {
            // The ObjectId becomes a WQL string literal: backslashes are doubled first, then
            // quotes escaped, so the backslash added before a quote is not doubled again; a\b"c
            // becomes a\\b\"c.
            var objectId = ((string)_partition["ObjectId"] ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Doubled braces in the format give literal braces around the object path in the
            // query.
            var volume = MsftStorageObjectsProvider.Query(string.Format(CultureInfo.InvariantCulture,
                "ASSOCIATORS OF {{MSFT_Partition.ObjectId=\"{0}\"}} WHERE AssocClass = MSFT_PartitionToVolume", objectId)).FirstOrDefault();
            // Only the first associated volume is used.
            return volume == null ? null : new MsftVolume(volume);
        }

        private void Refresh()
        {
            try
            {
                // Reads the object's properties again from WMI; a ManagementException is rethrown
                // as MsftException with the original kept as inner exception.
                _partition.Get();
            }
            catch (ManagementException e)
            {
                throw new MsftException("The partition could not be read again: " + e.Message, e);
            }
        }
    }
}
