/*
 * Selects a validator for each deployment configuration by its runtime type. The creator table has
 * a single entry, for the Azure virtual machine configuration. For that type, the injector first
 * initializes the Azure validator factory. The factory then creates seven validators from the
 * request, which are chained with Combine into one validator. GetParameterType supplies the
 * configuration's runtime type as the key for this table.
 */
namespace Replay.Core.Implementation.Cloud.Deployment {
	using System;
	using System.Collections.Generic;
	using Replay.Core.Contracts.Cloud.Deployment;
	using Replay.Core.Contracts.Cloud.Deployment.Azure;
	using Replay.Core.Contracts.Validation;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.Cloud.Deployment.Azure;

	public sealed class CloudVirtualMachineDeploymentValidatorStorage : ValidatorStorageBase<CloudVirtualMachineDeploymentConfiguration>, ICloudVirtualMachineDeploymentValidatorStorage {
		#region Fields

		private readonly IWindowsAzureVirtualMachineDeploymentRequestValidatorFactory _azureValidatorFactory;
		private readonly IDependencyInjector _dependencyInjector;

		#endregion Fields

		#region Ctors

		public CloudVirtualMachineDeploymentValidatorStorage(IWindowsAzureVirtualMachineDeploymentRequestValidatorFactory azureValidatorFactory,
			IDependencyInjector dependencyInjector)
		{
			_azureValidatorFactory = azureValidatorFactory;
			_dependencyInjector = dependencyInjector;
		}

		#endregion Ctors

		#region Methods

		/// <summary>
		/// A new dictionary is built on every read of this property. Supporting another
		/// configuration type means adding a pair of its Type and a creator function.
		/// </summary>
		protected override IDictionary<Type, Func<CloudVirtualMachineDeploymentConfiguration, ValidatorBase>> ValidatorCreators {
			get {
				return new Dictionary<Type, Func<CloudVirtualMachineDeploymentConfiguration, ValidatorBase>> {
					{ typeof(WindowsAzureVirtualMachineDeploymentConfiguration), CreateWindowsAzureVirtualMachineDeploymentRequestValidators },
				};
			}
		}

		/// <summary>
		/// Returns the runtime type, not the declared base type. An Azure configuration passed as
		/// the base type therefore still yields the Azure configuration type.
		/// </summary>
		protected override Type GetParameterType(CloudVirtualMachineDeploymentConfiguration parameter) {
			return parameter.GetType();
		}

		private ValidatorBase CreateWindowsAzureVirtualMachineDeploymentRequestValidators(CloudVirtualMachineDeploymentConfiguration request) {
			// The factory is run through the injector on each call, before any of its Create
			// methods is used.
			_dependencyInjector.InitializeObject(_azureValidatorFactory);

			var virtualMachineConfigurationValidator = _azureValidatorFactory.CreateVirtualMachineConfigurationValidator(request);
			var deploymentRoleSizeValidator = _azureValidatorFactory.CreateDeploymentRoleSizeValidator(request);
			var deploymentAgentPortsValidator = _azureValidatorFactory.CreateDeploymentAgentPortsValidator(request);
			var deploymentDataDiskCountValidator = _azureValidatorFactory.CreateDataDiskCountValidator(request);
			var deploymentCloudServiceValidator = _azureValidatorFactory.CreateDeploymentCloudServiceValidator(request);
			var deploymentTargetContainerValidator = _azureValidatorFactory.CreateTargetContainerValidator(request);
			var deploymentSlotValidator = _azureValidatorFactory.CreateDeploymentSlotValidator(request);

			// Combine is applied left to right, starting from the virtual machine configuration
			// validator. All seven are returned to the caller as a single ValidatorBase.
			return virtualMachineConfigurationValidator
				.Combine(deploymentRoleSizeValidator)
				.Combine(deploymentAgentPortsValidator)
				.Combine(deploymentDataDiskCountValidator)
				.Combine(deploymentCloudServiceValidator)
				.Combine(deploymentTargetContainerValidator)
				.Combine(deploymentSlotValidator);
		}

		#endregion Methods
	}
}
