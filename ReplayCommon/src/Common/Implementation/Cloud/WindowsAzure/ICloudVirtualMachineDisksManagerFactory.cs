using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// Makes the reader of the virtual machine disks that exports left in the storage of a cloud account.
    /// </summary>
    public interface ICloudVirtualMachineDisksManagerFactory
    {
        ICloudVirtualMachineDisksManager Create(CloudType cloudType, CloudCredentials credentials, CancellationToken cancellationToken);
    }
}
