/*
 * Validates the number of data disks against the chosen virtual machine size. Validate returns
 * quietly when no size is set. Otherwise it reads the region of the cloud account's storage
 * account, lists the role sizes offered there, and finds the chosen one by name ignoring case; an
 * unknown size also returns quietly. It then counts the .vhd blobs of the source location and
 * subtracts one for the system disk. It throws InvalidOperationException when the rest exceeds the
 * size's MaxDataDiskCount.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// The data disk count check of a deployment: the exported disks but the first (the system disk) become data disks,
    /// and the chosen size must take that many. Without a chosen size there is nothing to compare (the size check
    /// reports it).
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDataDiskCountValidator : ValidatorBase
    {
        /// <summary>
        /// Blob names are matched on this suffix ignoring case, so 'disk0.VHD' counts and other
        /// files in the same folder do not.
        /// </summary>
        private const string VhdExtension = ".vhd";

        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;
        private readonly CloudAccount _cloudAccount;
        private readonly Uri _serviceManagementUrl;
        private readonly string _certificateData;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;

        public WindowsAzureVirtualMachineDataDiskCountValidator(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
            CloudAccount cloudAccount, Uri serviceManagementUrl, string certificateData, IWindowsAzureWrapperFactory wrapperFactory)
        {
            _configuration = configuration;
            _cloudAccount = cloudAccount;
            _serviceManagementUrl = serviceManagementUrl;
            _certificateData = certificateData;
            _wrapperFactory = wrapperFactory;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(_configuration.RoleSize))
                return;

            var storageWrapper = _wrapperFactory.CreateAzureStorageManagementClientWrapper(_configuration.SubscriptionId, _certificateData, _serviceManagementUrl);
            // The location is read so that the role sizes, with their data disk limits, are the
            // ones listed for that same region.
            var location = storageWrapper.GetAzureStorageAccountProperties(WindowsAzureCloudValidation.GetStorageAccountName(_cloudAccount)).Location;
            var size = _wrapperFactory.CreateApiWrapper(_serviceManagementUrl, _certificateData, _configuration.SubscriptionId)
                .ListVirtualMachineRoleSizes(location)
                .FirstOrDefault(s => string.Equals(s.Name, _configuration.RoleSize, StringComparison.OrdinalIgnoreCase));
            if (size == null)
                return;

            var source = _configuration.GetFullSourceVirtualMachineDisksLocation();
            // The cast requires the cloud account's credentials to be WindowsAzureCredentials; any
            // other kind throws InvalidCastException. CancellationToken.None means the listing
            // cannot be cancelled.
            var blobManager = new WindowsAzurePageBlobManager((WindowsAzureCredentials)_cloudAccount.Credentials, CancellationToken.None);
            var disks = blobManager.ListBlobs(new StorageAccountLocalPath { ContainerName = source.ContainerName, FolderName = source.FolderName })
                .Values.Count(name => name.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase));
            // Math.Max keeps an empty folder at zero rather than -1. For example, four .vhd blobs
            // give three data disks, which fails a size whose MaxDataDiskCount is 2.
            var dataDisks = Math.Max(0, disks - 1);
            if (dataDisks > size.MaxDataDiskCount)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The virtual machine size '{0}' takes at most {1} data disks, but the exported machine in '{2}' has {3}",
                    size.Name, size.MaxDataDiskCount, source, dataDisks));
            }
        }
    }
}
