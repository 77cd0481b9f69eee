using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// The virtual machine disks an export left in a folder of the storage of a cloud account.
    /// </summary>
    public interface ICloudVirtualMachineDisksManager
    {
        CloudVirtualMachineDiskMetadataCollection GetDisksMetadata(StorageAccountLocalPath path);
    }
}
