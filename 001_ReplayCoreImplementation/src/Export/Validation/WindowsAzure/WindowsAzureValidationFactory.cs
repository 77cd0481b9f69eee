/*
 * Creates the validators used before an Azure export. Only the duplicate-path validator needs a
 * service call. It looks up the disks location's cloud account, builds a page blob manager from
 * that account's Azure credentials, and hands both to WindowsAzureDuplicatePathValidator. The
 * other three validators simply wrap their arguments.
 */
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public sealed class WindowsAzureValidationFactory : IWindowsAzureValidationFactory
    {
        private readonly IWindowsAzurePageBlobManagerFactory _azurePageBlobManagerFactory;
        private readonly ICloudService _cloudService;

        public WindowsAzureValidationFactory(IWindowsAzurePageBlobManagerFactory azurePageBlobManagerFactory, ICloudService cloudService)
        {
            _azurePageBlobManagerFactory = azurePageBlobManagerFactory;
            _cloudService = cloudService;
        }

        public ValidatorBase CreateDuplicatePathValidator(WindowsAzureVirtualMachineLocation location)
        {
            var azureAccount = _cloudService.GetCloudAccount(location.DisksLocation.CloudAccountId);
            // The as cast yields null instead of throwing if the account holds another credential
            // type, and that value goes to the factory unchanged.
            var windowsAzureCredentials = azureAccount.Credentials as WindowsAzureCredentials;
            // CancellationToken.None means creation of the blob manager cannot be cancelled from
            // this call.
            var azurePageBlobManager = _azurePageBlobManagerFactory.Create(windowsAzureCredentials, CancellationToken.None);
            return new WindowsAzureDuplicatePathValidator(location, azurePageBlobManager);
        }

        public ValidatorBase CreateDiskSizeValidator(IEnumerable<IVolumeImage> volumes, IRecoveryPointStorageMetadata storageMetadata)
        {
            return new WindowsAzureDiskSizeValidator(volumes, storageMetadata);
        }

        public ValidatorBase CreateGuestMachineSettingsValidator(ProcessorArchitecture processorArchitecture, OperatingSystemFamily operatingSystem)
        {
            return new WindowsAzureGuestMachineSettingsValidator(processorArchitecture, operatingSystem);
        }

        public ValidatorBase CreateUefiPartitionValidator(BiosType biosType)
        {
            return new WindowsAzureUefiPartitionValidator(biosType);
        }
    }
}
