/*
 * Runs validation for virtual machine deployments. A generic deployment configuration is handed to
 * the injected validator storage, which supplies a validator for it. The Azure cloud service and
 * Azure virtual machine checks instead build their validators directly from the arguments passed
 * in and run them at once. None of the methods returns a value, so any outcome comes only from the
 * validators' Validate calls.
 */
namespace Replay.Core.Implementation.Cloud.Deployment {
	using System.Linq;
	using Replay.Core.Contracts.Cloud;
	using Replay.Core.Contracts.Cloud.Deployment;
	using Replay.Core.Contracts.Cloud.Deployment.Azure;
	using Replay.Core.Implementation.Cloud.Deployment.Azure;
	using Replay.Common.Contracts.Cloud.WindowsAzure;

	public sealed class CloudVirtualMachineDeploymentValidationHelper : ICloudVirtualMachineDeploymentValidationHelper {
		private readonly ICloudVirtualMachineDeploymentValidatorStorage _validatorStorage;

		public CloudVirtualMachineDeploymentValidationHelper(ICloudVirtualMachineDeploymentValidatorStorage validatorStorage) {
			_validatorStorage = validatorStorage;
		}

		/// <summary>
		/// The validator comes from the storage for this specific configuration and is run
		/// immediately; nothing is cached here between calls.
		/// </summary>
		public void ValidateDeploymentConfiguration(CloudVirtualMachineDeploymentConfiguration configuration) {
			var validator = _validatorStorage.GetValidator(configuration);
			validator.Validate();
		}

		public void ValidateAzureDeploymentService(IWindowsAzureWrapperFactory azureWrapperFactory, CloudAccount cloudAccount, System.Uri serviceManagementUri,
			string managedCertificate, System.Guid subscriptionId, string cloudServiceName) {
			// A new validator is built on every call from the given account, factory, certificate,
			// endpoint, subscription and service name.
			var cloudServiceValidator = new WindowsAzureVirtualMachineCloudServiceValidator(cloudAccount, azureWrapperFactory,
				managedCertificate, serviceManagementUri, subscriptionId, cloudServiceName);

			cloudServiceValidator.Validate();
		}

		public void ValidateAzureVirtualMachineConfiguration(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
			IAzureComputeManagementClientWrapper computeManagementClientWrapper, IAzureStorageManagementClientWrapper storageManagementClientWrapper,
			CloudVirtualMachineDiskMetadataCollection disksMetadata, CloudAccount cloudAccount)
		{
			// Find the system disk
			var mainDisk = disksMetadata.FirstOrDefault(metadata => metadata.IsSystemDisk && metadata.IsBootDisk);
			// Prefers a disk that is both system and boot, then falls back to the first system
			// disk. For example, disks [A system non-boot, B system boot] give B. With no system
			// disk at all, mainDisk stays null and is passed on as null.
			if (mainDisk == null)
				mainDisk = disksMetadata.FirstOrDefault(n => n.IsSystemDisk);

			// Validate
			var configurationValidator = new WindowsAzureVirtualMachineConfigurationValidator(configuration, computeManagementClientWrapper,
				storageManagementClientWrapper, cloudAccount, mainDisk);

			configurationValidator.Validate();
		}
	}
}
