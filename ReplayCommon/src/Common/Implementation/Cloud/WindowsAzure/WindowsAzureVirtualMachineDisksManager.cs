using System;
using System.Linq;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// The disks (*.vhd page blobs) an export to Azure left in a container folder, in the order the export numbered
    /// them (disk0.vhd, disk1.vhd, ...). The export writes the disk of the boot and system volumes first, so the
    /// first disk is the system and boot disk of the machine; the others are data disks.
    /// </summary>
    public class WindowsAzureVirtualMachineDisksManager : ICloudVirtualMachineDisksManager
    {
        private const string VhdExtension = ".vhd";

        private readonly IWindowsAzurePageBlobManager _pageBlobManager;

        public WindowsAzureVirtualMachineDisksManager(IWindowsAzurePageBlobManager pageBlobManager)
        {
            _pageBlobManager = pageBlobManager;
        }

        public CloudVirtualMachineDiskMetadataCollection GetDisksMetadata(StorageAccountLocalPath path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            var disks = _pageBlobManager.ListBlobs(path).Values
                .Where(name => name.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name.Length)
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select((name, index) => new CloudVirtualMachineDiskMetadata { IsSystemDisk = index == 0, IsBootDisk = index == 0 });

            return new CloudVirtualMachineDiskMetadataCollection(disks);
        }
    }
}
