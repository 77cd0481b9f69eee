using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    public interface IWindowsAzureVirtualMachineFactory
    {
        /// <summary>
        /// Opens the machine an export to Azure left in the disks location (its virtual disks and settings blobs);
        /// throws when there is none there.
        /// </summary>
        IVirtualMachine Attach(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata,
            WindowsAzureCredentials credentials, CancellationToken cancellationToken);
    }
}
