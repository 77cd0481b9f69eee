/*
 * Validates the target of a deployment in two steps. The first is a name comparison that needs no
 * service call. The container check ignores case, so 'Disks' and 'disks' count as one container.
 * The second lists the target container and folder with a page blob manager created from the cloud
 * account's credentials, with no cancellation token. It throws InvalidOperationException with a
 * localized message when any blob is there.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Checks that the disks are not deployed into the container they are read from, and that the target
    /// location holds no blobs yet.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineTargetContainerValidator : ValidatorBase
    {
        private readonly CloudAccount _cloudAccount;
        private readonly string _sourceContainer;
        private readonly WindowsAzureDisksLocation _targetLocation;
        private readonly IWindowsAzurePageBlobManagerFactory _managerFactory;

        public WindowsAzureVirtualMachineTargetContainerValidator(CloudAccount cloudAccount, string sourceContainer,
            WindowsAzureDisksLocation targetLocation, IWindowsAzurePageBlobManagerFactory managerFactory)
        {
            _cloudAccount = cloudAccount;
            _sourceContainer = sourceContainer;
            _targetLocation = targetLocation;
            _managerFactory = managerFactory;
        }

        public override void Validate()
        {
            if (string.Equals(_sourceContainer, _targetLocation.ContainerName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(CoreCloudLocalization.AzureTargetAndSourceContainerAreEqual);
            }

            var manager = _managerFactory.Create(WindowsAzureCloudValidation.GetCredentials(_cloudAccount), CancellationToken.None);
            var blobs = manager.ListBlobs(new StorageAccountLocalPath { ContainerName = _targetLocation.ContainerName, FolderName = _targetLocation.FolderName });
            // A null listing is treated like an empty one and passes. A single blob of any kind,
            // not only a .vhd, fails the check.
            if (blobs != null && blobs.Count > 0)
            {
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureTargetLocationIsNotEmpty, _targetLocation));
            }
        }
    }
}
