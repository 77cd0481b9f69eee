/*
 * Builds the validators that check a Windows Azure virtual machine deployment request, with one
 * factory method per check. Each method casts the general deployment configuration to the
 * Azure-specific type. It then loads what that check needs: the cloud account through the cloud
 * service, and the management certificate for the subscription through the injected
 * ManagementCertificatesStorageService. These pieces go to a validator's constructor, together
 * with the wrapper factory or the page blob manager factory. The certificate service is a settable
 * property rather than a constructor argument, so it must be assigned before any method that reads
 * a certificate is called.
 */
using System;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Core.Contracts.Utilities;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Validation;
using Replay.Core.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// WindowsAzureVirtualMachineDeploymentRequestValidatorFactory
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDeploymentRequestValidatorFactory :
        IWindowsAzureVirtualMachineDeploymentRequestValidatorFactory
    {
        #region Fields

        /// <summary>
        /// Used only by GetCloudAccount to load the account named in the request.
        /// </summary>
        private readonly ICloudService _cloudService;
        /// <summary>
        /// Either used here to build management client wrappers, or passed to a validator so it can
        /// create its own clients.
        /// </summary>
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;
        /// <summary>
        /// Handed only to the target container validator.
        /// </summary>
        private readonly IWindowsAzurePageBlobManagerFactory _managerFactory;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public WindowsAzureVirtualMachineDeploymentRequestValidatorFactory(
            ICloudService cloudService,
            IWindowsAzureWrapperFactory wrapperFactory,
            IWindowsAzurePageBlobManagerFactory managerFactory)
        {
            // Arguments are stored without null checks, so a null dependency fails only when a
            // method first uses it.
            this._cloudService = cloudService;
            this._wrapperFactory = wrapperFactory;
            this._managerFactory = managerFactory;
        }

        #endregion Constructor

        #region Dependencies

        /// <summary>
        /// ManagementCertificatesStorageService
        /// </summary>
        [ExternalDependency]
        public IManagementCertificatesStorageService ManagementCertificatesStorageService { get; set; } 

        #endregion Dependencies

        #region Methods

        /// <summary>
        /// CreateVirtualMachineConfigurationValidator
        /// </summary>
        public ValidatorBase CreateVirtualMachineConfigurationValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            // An explicit cast throws InvalidCastException for any other configuration type. A
            // null configuration passes the cast and then fails on the first property access
            // below.
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            Guid subscriptionId = deploymentData.SubscriptionId;

            // The account is loaded before the certificate, so an account lookup failure surfaces
            // first.
            CloudAccount cloudAccount = this.GetCloudAccount(deploymentData.CloudAccountId);

            ManagementCertificateConfiguration certificateData = this.GetCertificate(subscriptionId);

            // new Uri throws if the stored service management URL is null or not a valid absolute
            // URI, before any wrapper is created.
            Uri serviceManagementUrl = new Uri(certificateData.ServiceManagementUrl);

            // The compute wrapper takes the subscription id from the certificate, while the
            // storage wrapper below takes it from the deployment request. Both wrappers share the
            // same certificate data and URL.
            IAzureComputeManagementClientWrapper computeWrapper =
                this._wrapperFactory.CreateComputeManagementClientWrapper(
                certificateData.SubscriptionId, certificateData.Data, serviceManagementUrl);

            IAzureStorageManagementClientWrapper storageWrapper =
                this._wrapperFactory.CreateAzureStorageManagementClientWrapper(
                deploymentData.SubscriptionId, certificateData.Data, serviceManagementUrl);

            // The validator is built with no detected disk metadata.
            CloudVirtualMachineDiskMetadata detectedVirtualMachineMetadata = null;

            return new WindowsAzureVirtualMachineConfigurationValidator(deploymentData,
                computeWrapper, storageWrapper, cloudAccount, detectedVirtualMachineMetadata);
        }

        /// <summary>
        /// CreateDataDiskCountValidator
        /// </summary>
        public ValidatorBase CreateDataDiskCountValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            CloudAccount cloudAccount = this.GetCloudAccount(deploymentData.CloudAccountId);

            ManagementCertificateConfiguration certificateData = this.GetCertificate(
                deploymentData.SubscriptionId);

            // The parsed URL, raw certificate data and wrapper factory are passed on, so this
            // validator creates its own Azure clients instead of receiving ready wrappers.
            Uri serviceManagementUrl = new Uri(certificateData.ServiceManagementUrl);

            return new WindowsAzureVirtualMachineDataDiskCountValidator(
                deploymentData, cloudAccount, serviceManagementUrl,
                certificateData.Data, this._wrapperFactory);
        }

        /// <summary>
        /// CreateTargetContainerValidator
        /// </summary>
        public ValidatorBase CreateTargetContainerValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            CloudAccount cloudAccount = this.GetCloudAccount(deploymentData.CloudAccountId);

            // No certificate is read here. The check uses only the account, the source container
            // and the full target disk location computed by the configuration, and works through
            // page blob managers.
            return new WindowsAzureVirtualMachineTargetContainerValidator(
                cloudAccount, deploymentData.SourceContainer,
                deploymentData.GetFullTargetVirtualMachineDisksLocation(),
                this._managerFactory);
        }

        /// <summary>
        /// CreateDeploymentSlotValidator
        /// </summary>
        public ValidatorBase CreateDeploymentSlotValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            // Obtains the compute wrapper through GetAzureComputeWrapper, which performs the same
            // certificate lookup, URL parse and wrapper creation as the first factory method.
            IAzureComputeManagementClientWrapper serviceClientWrapper =
                this.GetAzureComputeWrapper(deploymentData.SubscriptionId);

            return new WindowsAzureVirtualMachineDeploymentSlotValidator(serviceClientWrapper, deploymentData);
        }

        /// <summary>
        /// CreateDeploymentAgentPortsValidator
        /// </summary>
        public ValidatorBase CreateDeploymentAgentPortsValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            // Depends only on the configuration. No account, certificate or client is created, so
            // building this validator makes no external lookups.
            return new WindowsAzureVirtualMachineDeploymentAgentPortsValidator(deploymentData);
        }

        /// <summary>
        /// CreateDeploymentCloudServiceValidator
        /// </summary>
        public ValidatorBase CreateDeploymentCloudServiceValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            CloudAccount cloudAccount = this.GetCloudAccount(deploymentData.CloudAccountId);

            ManagementCertificateConfiguration certificateData = this.GetCertificate(
                deploymentData.SubscriptionId);

            Uri serviceManagementUrl = new Uri(certificateData.ServiceManagementUrl);
            // The subscription id and cloud service name are passed to the validator separately
            // from the configuration.
            Guid subscriptionId = deploymentData.SubscriptionId;

            string cloudServiceName = deploymentData.CloudServiceName;

            return new WindowsAzureVirtualMachineCloudServiceValidator(
                cloudAccount, this._wrapperFactory, certificateData.Data,
                serviceManagementUrl, subscriptionId, cloudServiceName);
        }

        /// <summary>
        /// CreateDeploymentRoleSizeValidator
        /// </summary>
        public ValidatorBase CreateDeploymentRoleSizeValidator(
            CloudVirtualMachineDeploymentConfiguration deploymentConfiguration)
        {
            WindowsAzureVirtualMachineDeploymentConfiguration deploymentData =
                (WindowsAzureVirtualMachineDeploymentConfiguration)deploymentConfiguration;

            CloudAccount cloudAccount = this.GetCloudAccount(deploymentData.CloudAccountId);

            ManagementCertificateConfiguration certificateData = this.GetCertificate(
                deploymentData.SubscriptionId);

            Uri serviceManagementUrl = new Uri(certificateData.ServiceManagementUrl);

            // Like the data disk count validator, this one receives the wrapper factory and
            // certificate data rather than a prebuilt client.
            return new WindowsAzureRoleSizeValidator(cloudAccount, this._wrapperFactory,
                serviceManagementUrl, certificateData.Data, deploymentData);
        }

        #endregion Methods

        #region Private Methods

        private CloudAccount GetCloudAccount(Guid accountId)
        {
            // Passes false as the second argument on every account lookup in this class.
            return this._cloudService.GetCloudAccount(accountId, false);
        }

        private IAzureComputeManagementClientWrapper GetAzureComputeWrapper(Guid subscriptionId)
        {
            // Calls the storage service directly instead of going through GetCertificate, with the
            // same effect. If the property was never set, this throws NullReferenceException.
            ManagementCertificateConfiguration certificate = this.ManagementCertificatesStorageService.GetCertificate(subscriptionId);

            Uri serviceManagementUrl = new Uri(certificate.ServiceManagementUrl);

            return this._wrapperFactory.CreateComputeManagementClientWrapper(
                certificate.SubscriptionId, certificate.Data, serviceManagementUrl);
        }

        /// <summary>
        /// Thin wrapper over the injected certificate service, keyed by subscription id. A null
        /// property fails here on the first certificate lookup.
        /// </summary>
        private ManagementCertificateConfiguration GetCertificate(Guid subscriptionId)
        {
            return this.ManagementCertificatesStorageService.GetCertificate(subscriptionId);
        }

        #endregion Private Methods
    }
}
