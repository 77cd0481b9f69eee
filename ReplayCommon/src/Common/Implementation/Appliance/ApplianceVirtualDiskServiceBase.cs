/*
 * All disk work goes through one storage objects provider, taken from the factory when the object
 * is built. A subclass makes or picks a disk and then calls CreatePartitionAndVolumeOnTheDisk with
 * its number. DiskAdded is raised only through OnDiskAdded, which this class never calls, so a
 * subclass has to call it after making a disk. DeleteVirtualDisk clears the disk and raises
 * DiskDeleted by itself.
 */
using System;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Storage;
using Replay.Logging;

namespace Replay.Common.Implementation.Appliance
{
    /// <summary>
    /// What the physical and the virtual appliance share in making their disks: a new disk gets one partition
    /// over all of it with a volume named after the disk; a disk given back is cleared.
    /// </summary>
    public abstract class ApplianceVirtualDiskServiceBase
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected ApplianceVirtualDiskServiceBase(IMsftStorageObjectsProviderFactory msftStorageObjectsProviderFactory)
        {
            // The provider is fetched once here and shared by every later call on this instance.
            MsftStorageObjectsProvider = msftStorageObjectsProviderFactory.GetMsftStorageObjectsProvider();
        }

        public event EventHandler DiskAdded;

        public event EventHandler DiskDeleted;

        protected IMsftStorageObjectsProvider MsftStorageObjectsProvider { get; private set; }

        public virtual void DeleteVirtualDisk(ApplianceDiskDescriptorBase applianceDiskDescriptorBase)
        {
            var disk = MsftStorageObjectsProvider.GetDiskByNumber(applianceDiskDescriptorBase.DiskNumber);
            // Clearing comes before the event, so DiskDeleted handlers see an emptied disk. If
            // Clear throws, no event is raised.
            disk.Clear();
            _logger.Debug("The disk {0} has been cleared", applianceDiskDescriptorBase.DiskNumber);

            OnDiskDeleted(EventArgs.Empty);
        }

        protected void CreatePartitionAndVolumeOnTheDisk(VirtualDiskCreationParametersBase virtualDiskCreationParameters, uint diskNumber)
        {
            var disk = MsftStorageObjectsProvider.GetDiskByNumber(diskNumber);
            // Initialize has to come before CreatePartition, because the partition is created in
            // the table that Initialize sets up.
            disk.Initialize();
            var partition = disk.CreatePartition();
            // The disk name labels the new volume. For example, a DiskName of "Data1" gives a
            // volume named Data1.
            partition.GetVolume().Format(virtualDiskCreationParameters.DiskName);
            _logger.Debug("Partition {0} with volume '{1}' has been created on the disk {2}", partition.PartitionNumber, virtualDiskCreationParameters.DiskName, diskNumber);
        }

        protected virtual void OnDiskAdded(EventArgs e)
        {
            // The delegate is copied first, so a handler removed on another thread can't leave a
            // null between the check and the call.
            var handler = DiskAdded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnDiskDeleted(EventArgs e)
        {
            var handler = DiskDeleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
