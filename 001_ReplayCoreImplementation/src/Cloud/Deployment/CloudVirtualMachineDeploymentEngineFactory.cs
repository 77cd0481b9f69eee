/*
 * Builds a WindowsAzureVirtualMachineDeploymentEngine for an Azure configuration and rejects every
 * other kind with NotSupportedException. It resolves the cloud account by id and requires its
 * credentials to be WindowsAzureCredentials. It fetches the management certificate stored for the
 * configuration's subscription. The engine gets a page blob manager built from the credentials and
 * a compute client built from the certificate, and the cancellation token goes to both the blob
 * manager and the engine.
 */
using System;
using System.Globalization;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Implementation.Cloud.Deployment.Azure;

namespace Replay.Core.Implementation.Cloud.Deployment
{
    /// <summary>
    /// Makes the engine of a deployment: for Azure, over the storage account of the deployment's cloud account and the
    /// Service Management API of its subscription (with the subscription's management certificate).
    /// </summary>
    public class CloudVirtualMachineDeploymentEngineFactory : ICloudVirtualMachineDeploymentEngineFactory
    {
        private readonly ICloudService _cloudService;
        private readonly IManagementCertificatesStorageService _certificatesStorage;
        private readonly IWindowsAzurePageBlobManagerFactory _blobManagerFactory;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;

        public CloudVirtualMachineDeploymentEngineFactory(ICloudService cloudService, IManagementCertificatesStorageService certificatesStorage,
            IWindowsAzurePageBlobManagerFactory blobManagerFactory, IWindowsAzureWrapperFactory wrapperFactory)
        {
            _cloudService = cloudService;
            _certificatesStorage = certificatesStorage;
            _blobManagerFactory = blobManagerFactory;
            _wrapperFactory = wrapperFactory;
        }

        public ICloudVirtualMachineDeploymentEngine Create(CloudVirtualMachineDeploymentConfiguration configuration, CancellationToken cancellationToken)
        {
            var azureConfiguration = configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
            // A null configuration also lands here, and the null type name formats as an empty
            // string in the message.
            if (azureConfiguration == null)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                    "Deployments of type '{0}' are not supported", configuration == null ? null : configuration.GetType().Name));
            }

            var account = _cloudService.GetCloudAccount(azureConfiguration.CloudAccountId, false);
            // A missing account and credentials of another kind end in the same localized error.
            var credentials = account == null ? null : account.Credentials as WindowsAzureCredentials;
            if (credentials == null)
                throw new InvalidOperationException(CoreCloudLocalization.CloudCredentialsAreNotSpecified);

            var certificate = _certificatesStorage.GetCertificate(azureConfiguration.SubscriptionId);
            // The subscription id, certificate data and endpoint all come from the stored
            // certificate record, not from the configuration. ServiceManagementUrl must be an
            // absolute URI, or the Uri constructor throws.
            var computeClient = _wrapperFactory.CreateComputeManagementClientWrapper(certificate.SubscriptionId, certificate.Data,
                new Uri(certificate.ServiceManagementUrl));

            return new WindowsAzureVirtualMachineDeploymentEngine(azureConfiguration, _blobManagerFactory.Create(credentials, cancellationToken),
                computeClient, cancellationToken);
        }
    }
}
