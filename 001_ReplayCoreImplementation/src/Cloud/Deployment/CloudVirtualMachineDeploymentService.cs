/*
 * Answers queries and runs checks for deploying virtual machines to Azure from exported disks, and
 * hands forced deployments to the export queue. Each Azure call goes through a private helper that
 * looks up the management certificate stored for the subscription and asks the wrapper factory for
 * a client; no client is kept in a field. Cloud accounts come from the cloud service, and the
 * storage account name comes from the account's Azure credentials. That name is resolved to a
 * resource group and location, which then narrow the cloud services and VM sizes listed. Disk
 * listing is refused while an active export targets the same disks location, and configuration
 * validation lists disks first, so it inherits that refusal.
 */
#region

using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Cloud.Deployment.Azure;
using Replay.Localization.Base.Contracts;

#endregion

namespace Replay.Core.Implementation.Cloud.Deployment {
    /// <summary>
    /// Holds no state beyond the injected services, so each public method works only from its
    /// arguments and what those services return.
    /// </summary>
    public sealed class CloudVirtualMachineDeploymentService : ICloudVirtualMachineDeploymentService {
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly ICloudVirtualMachineDisksManagerFactory _cloudVirtualMachineDisksManagerFactory;
        private readonly ICloudService _cloudService;

        /// <summary>
        /// Stores every dependency as given, with no null checks; the fields are declared at both
        /// the top and the bottom of the class.
        /// </summary>
        public CloudVirtualMachineDeploymentService(IBackgroundJobService backgroundJobService,
            ICloudVirtualMachineDisksManagerFactory disksManagerFactory, ICloudService cloudService,
            IWindowsAzureWrapperFactory apiWrapperFactory,
            ICloudVirtualMachineDeploymentValidationHelper validationHelper,
            IManagementCertificatesStorageService managementCertificatesStorage, IExportQueueService exportQueueService,
            Core.Contracts.Agents.IAgentsService agentService) {
            _backgroundJobService = backgroundJobService;
            _cloudVirtualMachineDisksManagerFactory = disksManagerFactory;
            _cloudService = cloudService;
            _apiWrapperFactory = apiWrapperFactory;
            _validationHelper = validationHelper;
            _managementCertificatesStorage = managementCertificatesStorage;
            _exportQueueService = exportQueueService;
            _agentService = agentService;
        }

        /// <summary>
        /// The queue is asked for the entry using the value EnqueueDeploy returned; if no entry is
        /// found, Guid.Empty is returned instead of an exception, so callers must test for it.
        /// </summary>
        public Guid ForceCloudVirtualMachineDeployment(DeployCloudVirtualMachineJobRequest request) {
            var enqueueDeploy = _exportQueueService.EnqueueDeploy(request);

            var entry = _exportQueueService.FindDeployEntry(enqueueDeploy);
            return entry != null ? entry.Id : Guid.Empty;
        }


        public CloudVirtualMachineDiskMetadataCollection GetDisksAvailableForVirtualMachineDeployment(
            WindowsAzureFilesLocation location) {
            // Stays empty unless a conflicting export is found, and the check below relies on
            // that.
            var errorMessage = string.Empty;

            // Cast<ExportJobRequest> requires every Export job's request to be an
            // ExportJobRequest; any other type throws InvalidCastException while the loop
            // enumerates.
            var deployJobRequests = _backgroundJobService.BackgroundJobsProvider.ActiveJobs
                .Where(aj => aj.JobType == BackgroundJobType.Export)
                .Select(aj => aj.Request)
                .Cast<ExportJobRequest>();

            foreach (var jobRequest in deployJobRequests) {
                // The 'as' cast skips exports to any other kind of location, so only exports to
                // Azure virtual machines can block the listing.
                var destination = jobRequest.Location as WindowsAzureVirtualMachineLocation;
                // The first export whose disks location equals the requested one sets the
                // localized message, and the loop stops there.
                if (destination != null && location.Equals(destination.DisksLocation)) {
                    errorMessage = SafeFormatter.Format(CoreCloudLocalization.Culture,
                        CoreCloudLocalization.DisksMetadataCannotBeObtainedWhenExportIsRunning, destination.DisksLocation);
                    break;
                }
            }

            // The conflict is raised before any cloud account or storage is contacted.
            if (!string.IsNullOrEmpty(errorMessage)) {
                throw new InvalidOperationException(errorMessage);
            }

            var windowsAzureCloudAccount = _cloudService.GetCloudAccount(location.CloudAccountId, false);
            // CancellationToken.None means the disk listing below cannot be cancelled by the
            // caller.
            var metadataCollectionManager =
                _cloudVirtualMachineDisksManagerFactory.Create(windowsAzureCloudAccount.CloudType,
                    windowsAzureCloudAccount.Credentials, CancellationToken.None);
            // Only container and folder come from the location; the storage account itself is
            // chosen by the credentials given to the manager.
            var localPath = new StorageAccountLocalPath {
                ContainerName = location.ContainerName,
                FolderName = location.FolderName,
            };
            var disksMetadataCollection = metadataCollectionManager.GetDisksMetadata(localPath);
            return disksMetadataCollection;

        }

        /// <summary>
        /// Cloud services are listed in the resource group and location of the account's storage
        /// account, not across the whole subscription.
        /// </summary>
        public WindowsAzureCloudServiceMetadataCollection ListWindowsAzureCloudServices(Guid cloudAccountId,
            Guid subscriptionId) {
            var cloudAccount = GetCloudAccount(cloudAccountId);
            var storageAccount = GetAzureStorageAccount(cloudAccount);

            var computeClientWrapper = GetWindowsAzureComputeClientWrapper(subscriptionId);
            var storageManagementClientWrapper = GetWindowsAzureStorageClientWrapper(subscriptionId);
            var storageAccountProperties = storageManagementClientWrapper.GetAzureStorageAccountProperties(storageAccount);
            var cloudServices = computeClientWrapper.ListCloudServices(storageAccountProperties.ResourceGroup, storageAccountProperties.Location);
            return cloudServices;
        }

        /// <summary>
        /// Starts from every role size offered in the storage account's location, marks the ones
        /// the cloud service cannot use, then keeps only sizes whose flags equal one of the two
        /// enabled values.
        /// </summary>
        public WindowsAzureVirtualMachineSizeMetadataCollection ListAvailableWindowsAzureVirtualMachineSizes(
            Guid cloudAccountId, Guid subscriptionId, string cloudServiceName) {
            var cloudAccount = GetCloudAccount(cloudAccountId);
            var restApiWrapper = GetWindowsAzureRestApiWrapper(subscriptionId);

            var storageAccount = GetAzureStorageAccount(cloudAccount);

            var storageManagementClientWrapper = GetWindowsAzureStorageClientWrapper(subscriptionId);
            var storageAccountProperties = storageManagementClientWrapper.GetAzureStorageAccountProperties(storageAccount);

            //get all role sizes --> but also know which of them are available
            var roleSizes =
                restApiWrapper.ListVirtualMachineRoleSizes(storageAccountProperties.Location);

            // If the cloud service is not found, the exception is swallowed and no size is marked,
            // so the filter below sees the flags exactly as the REST call returned them.
            try {
                var computeClientWrapper = GetWindowsAzureComputeClientWrapper(subscriptionId);
                var roleSizesByCloudService =
                    computeClientWrapper.GetCompatibleRoleSizesForCloudService(cloudServiceName).ToList();

                //invalidate the remaining role sizes (intersection not computed due to missing features in data contracts)
                roleSizes.Where(x => !roleSizesByCloudService.Contains(x.Name))
                    .ForEach(x => x.VirtualMachineSizeAvailabilityFlags |=
                        VirtualMachineSizeAvailabilityFlags.AvailableButNotEnabledForCurrentSubscription);
            } catch (WindowsAzureResourceNotFoundException) {
                // ignore the fact that the cloud service does not have any role sizes compatible
            }

            //remove the sizes which are not available
            var enabledRoleSizes =
                roleSizes.Where(
                    metadata =>
                        metadata.VirtualMachineSizeAvailabilityFlags
                        == VirtualMachineSizeAvailabilityFlags.AvailableAndEnabledForCurrentSubscription
                        ||
                        metadata.VirtualMachineSizeAvailabilityFlags ==
                        VirtualMachineSizeAvailabilityFlags.AvailableAndEnabledForSelectedSubscription).ToList();

            var windowsAzureVirtualMachineSizeMetadataCollection =
                new WindowsAzureVirtualMachineSizeMetadataCollection(enabledRoleSizes);

            return windowsAzureVirtualMachineSizeMetadataCollection;
        }


        /// <summary>
        /// Networks are listed for the subscription whose certificate is stored; the cloud account
        /// plays no part in the lookup.
        /// </summary>
        public Common.Contracts.CollectionDataContracts.StringCollection ListAvailableWindowsAzureVirtualNetworks(
            Guid cloudAccountId, Guid subscriptionId) {
            var networkClientWrapper = GetWindowsAzureNetworkClientWrapper(subscriptionId);
            return networkClientWrapper.ListAvailableVirtualNetworks();
        }

        /// <summary>
        /// Only the request's configuration is validated; the rest of the request is not examined
        /// here.
        /// </summary>
        public void ValidateDeploymentRequest(DeployCloudVirtualMachineJobRequest request) {
            _validationHelper.ValidateDeploymentConfiguration(request.Configuration);
        }

        public WindowsAzureDeploymentMetadata GetWindowsAzureDeployment(Guid cloudAccountId, Guid subscriptionId,
            string cloudServiceName) {

            var computeClientWrapper = GetWindowsAzureComputeClientWrapper(subscriptionId);
            // Always reads the "Production" slot; no other deployment slot is queried.
            return computeClientWrapper.GetDeploymentBySlot(cloudServiceName, "Production");
        }

        /// <summary>
        /// Both the account lookup and the certificate lookup run before validation, so a missing
        /// account fails first.
        /// </summary>
        public void ValidateAzureDeploymentService(WindowsAzureCloudServiceBasedRequest request) {
            var cloudAccount = GetCloudAccount(request.CloudAccountId);
            var managementCertificate = GetManagedCertificte(request.SubscriptionId);

            // new Uri throws UriFormatException if the stored service management URL is not a
            // valid absolute URI.
            _validationHelper.ValidateAzureDeploymentService(_apiWrapperFactory, cloudAccount,
                new Uri(managementCertificate.ServiceManagementUrl),
                managementCertificate.Data,
                request.SubscriptionId,
                request.CloudServiceName);
        }

        /// <summary>
        /// Searches all known agents first, then recovery-points-only agents, and finally reads the
        /// backup agents without checking, so an id found in none of them fails in that last
        /// lookup.
        /// </summary>
        public int GetTransferDataServerPort(Guid agentId) {

            if (_agentService.AgentsProvider.AllKnownAgents.ContainsKey(agentId)) {
                // The configured port is cast to int; for a value the cast cannot hold, the result
                // depends on whether checked arithmetic is in effect.
                return (int)_agentService.AgentsProvider.AllKnownAgents[agentId].Configuration.OfTransfer.Get().TransferDataServerPort;
            }
            if (_agentService.AgentsProvider.RecoveryPointsOnlyAgents.ContainsKey(agentId)) {
                return (int)_agentService.AgentsProvider.RecoveryPointsOnlyAgents[agentId].Configuration.OfTransfer.Get().TransferDataServerPort;
            }
            return (int)_agentService.AgentsProvider.RecoveryPointsBackupAgents[agentId].Configuration.OfTransfer.Get().TransferDataServerPort;
        }

        /// <summary>
        /// Disks are listed first, so a running export to the same disks location raises
        /// InvalidOperationException before the validation helper runs.
        /// </summary>
        public void ValidateAzureVirtualMachineConfiguration(WindowsAzureVirtualMachineDeploymentConfiguration configuration) {
            var disksInStorage = 
                GetDisksAvailableForVirtualMachineDeployment(configuration.GetFullSourceVirtualMachineDisksLocation());

            // The compute and storage clients passed in are created for the configuration's own
            // subscription.
            _validationHelper.ValidateAzureVirtualMachineConfiguration(configuration, 
                GetWindowsAzureComputeClientWrapper(configuration.SubscriptionId), 
                GetWindowsAzureStorageClientWrapper(configuration.SubscriptionId),
                    disksInStorage,
                GetCloudAccount(configuration.CloudAccountId));
        }


        #region Management API helpers

        /// <summary>
        /// Each helper here reads the certificate again on every call; the certificate supplies the
        /// subscription id, key data and service management URL.
        /// </summary>
        private IWindowsAzureRestApiWrapper GetWindowsAzureRestApiWrapper(Guid subscriptionId) {
            var certificate = _managementCertificatesStorage.GetCertificate(subscriptionId);

            return _apiWrapperFactory.CreateApiWrapper(new Uri(certificate.ServiceManagementUrl), certificate.Data,
                certificate.SubscriptionId);
        }

        /// <summary>
        /// Argument order differs between factory methods: this one takes the subscription id first
        /// and the URI last, unlike CreateApiWrapper.
        /// </summary>
        private IAzureComputeManagementClientWrapper GetWindowsAzureComputeClientWrapper(Guid subscriptionId) {
            var certificate = _managementCertificatesStorage.GetCertificate(subscriptionId);
            return _apiWrapperFactory.CreateComputeManagementClientWrapper(certificate.SubscriptionId, certificate.Data,
                new Uri(certificate.ServiceManagementUrl));
        }

        private IAzureNetworkManagementClientWrapper GetWindowsAzureNetworkClientWrapper(Guid subscriptionId) {
            var certificate = _managementCertificatesStorage.GetCertificate(subscriptionId);
            var managementUri = new Uri(certificate.ServiceManagementUrl);
            return _apiWrapperFactory.CreateAzureNetworkManagementClientWrapper(certificate.SubscriptionId,
                    certificate.Data, managementUri);
        }

        private IAzureStorageManagementClientWrapper GetWindowsAzureStorageClientWrapper(Guid subscriptionId) {
            var certificate = _managementCertificatesStorage.GetCertificate(subscriptionId);
            var managementUri = new Uri(certificate.ServiceManagementUrl);
            return _apiWrapperFactory.CreateAzureStorageManagementClientWrapper(certificate.SubscriptionId,
                certificate.Data, managementUri);
        }

        /// <summary>
        /// Returns the stored certificate as is, for callers that need its URL and data directly.
        /// </summary>
        private ManagementCertificateConfiguration GetManagedCertificte(Guid subscriptionId) {
            return _managementCertificatesStorage.GetCertificate(subscriptionId);
        }

        /// <summary>
        /// Turns a null account into an InvalidOperationException with a localized message, so
        /// callers never receive null.
        /// </summary>
        private Contracts.Cloud.CloudAccount GetCloudAccount(Guid cloudAccount) {
            var account = _cloudService.GetCloudAccount(cloudAccount, false);

            if (account == null) {
                throw new InvalidOperationException(CoreCloudLocalization.AccountNotFound);
            }
            return account;
        }

        /// <summary>
        /// Only accounts with WindowsAzureCredentials are accepted; any other credential type, or
        /// none, throws.
        /// </summary>
        private static string GetAzureStorageAccount(Contracts.Cloud.CloudAccount account) {
            var credentials = account.Credentials as WindowsAzureCredentials;
            if (credentials == null) {
                throw new InvalidOperationException(CoreCloudLocalization.CloudCredentialsAreNotSpecified);
            }
            // The account name identifies the storage account whose properties give the resource
            // group and location.
            return credentials.AccountName;
        }

        #endregion

        /// <summary>
        /// Assigned only in the constructor; declared here, apart from the fields at the top of the
        /// class.
        /// </summary>
        private readonly IWindowsAzureWrapperFactory _apiWrapperFactory;
        private readonly ICloudVirtualMachineDeploymentValidationHelper _validationHelper;
        private readonly IExportQueueService _exportQueueService;
        private readonly IManagementCertificatesStorageService _managementCertificatesStorage;
        private readonly Core.Contracts.Agents.IAgentsService _agentService;
    }
}
