/*
 * Exposes Azure storage accounts reachable through a subscription's management certificate and
 * turns them into registered or temporary cloud accounts. Each public operation looks up the
 * stored certificate for the subscription and builds a storage management client from its URL,
 * subscription id and data. That client lists account names or fetches an account's primary key.
 * The key and an endpoint suffix are then packed into WindowsAzureCredentials, which are either
 * saved to the cloud configuration or handed to the provider factory for a single browse call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;
using CloudAccount = Replay.Core.Contracts.Cloud.CloudAccount;

namespace Replay.Core.Implementation.Cloud
{
    public class AzureCloudService : BaseService, IAzureCloudService
    {
        private static readonly string DefaultProtocol = Uri.UriSchemeHttps;
        /// <summary>
        /// Captures everything from "core" onward in the management host, so for example
        /// "management.core.windows.net" yields "core.windows.net" as the endpoint suffix.
        /// </summary>
        private static readonly Regex ExpectedManagementHostPattern = new Regex("^management.(?<endpointSuffix>core.*)*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #region Members

        private readonly ICloudService _cloudService;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;
        private readonly IManagementCertificatesStorageService _managementCertificatesStorageService;
        private readonly ICloudProviderFactory _cloudProviderFactory;

        #endregion

        #region C'tor

        public AzureCloudService(ICloudService cloudService, IWindowsAzureWrapperFactory wrapperFactory, IManagementCertificatesStorageService managementCertificatesStorageService, ICloudProviderFactory cloudProviderFactory)
        {
            _cloudService = cloudService;
            _wrapperFactory = wrapperFactory;
            _managementCertificatesStorageService = managementCertificatesStorageService;
            _cloudProviderFactory = cloudProviderFactory;
        }

        #endregion

        #region Implementation of IAzureCloudService

        /// <summary>
        /// Every name the management API reports is returned, and the ones already saved as Azure
        /// accounts are enriched with their id, display name and metadata.
        /// </summary>
        public StorageAccountInfoCollection GetAvailableStorageAccounts(Guid subscriptionId)
        {
            // Registered accounts are keyed by storage account name, so two saved Azure accounts
            // with the same AccountName make ToDictionary throw.
            Dictionary<string, CloudAccount> registeredAccounts = _cloudService.ReadConfiguration().Accounts.
                Where(account => account.CloudType == CloudType.Azure && account.Credentials is WindowsAzureCredentials).ToDictionary(account => ((WindowsAzureCredentials)account.Credentials).AccountName);

            IAzureStorageManagementClientWrapper managementClient = CreateStorageManagementClientWrapper(subscriptionId);

            // A name with no saved account keeps only StorageAccountName set, which lets callers
            // tell new accounts from registered ones.
            List<StorageAccountInfo> storageAccounts = managementClient.GetAvailableStorageAccounts().Select(
                    name =>
                    {
                        var storageAccountInfo = new StorageAccountInfo
                        {
                            StorageAccountName = name
                        };
                        CloudAccount registeredAccount;
                        if (registeredAccounts.TryGetValue(name, out registeredAccount))
                        {
                            storageAccountInfo.CloudAccountId = registeredAccount.AccountId;
                            storageAccountInfo.CloudAccountDisplayName = registeredAccount.DisplayName;
                            // A saved account whose metadata is some other AccountMetadata type
                            // fails this cast, while null metadata passes through as null.
                            storageAccountInfo.AzureAccountMetadata = (AzureAccountMetadata)registeredAccount.AccountMetadata;
                        }
                        return storageAccountInfo;
                    }).ToList();

            return new StorageAccountInfoCollection(storageAccounts);
        }

        /// <summary>
        /// Persists a new Azure account whose key is read live from the management API rather than
        /// supplied by the caller.
        /// </summary>
        public void RegisterCloudAccount(string storageAccountName, Guid subscriptionId, Guid cloudAccountId, string displayName, string protocol)
        {
            // The certificate is read once and feeds both the management client and the endpoint
            // suffix, so both reflect the same management endpoint.
            ManagementCertificateConfiguration managementCertificate = _managementCertificatesStorageService.GetCertificate(subscriptionId);

            IAzureStorageManagementClientWrapper managementClient = CreateStorageManagementClientWrapper(managementCertificate);
            string storageAccountKey = managementClient.GetStorageAccountPrimaryKey(storageAccountName);

            var credentials = new WindowsAzureCredentials
            {
                AccountName = storageAccountName,
                Protocol = protocol,
                AccountKey = storageAccountKey,
                EndpointSuffix = ExtractEndpointSuffix(managementCertificate)
            };
            var cloudAccount = new CloudAccount
            {
                AccountId = cloudAccountId,
                DisplayName = displayName,
                CloudType = CloudType.Azure,
                Credentials = credentials
            };

            // This is the only step that changes stored configuration, and it runs only after the
            // key lookup and the suffix extraction have succeeded.
            _cloudService.AddConfigurationAccount(cloudAccount);
        }

        /// <summary>
        /// The provider is disposed on leaving the using block, after the metadata has been read.
        /// </summary>
        public AzureAccountMetadata GetAzureAccountMetadata(string storageAccountName, Guid subscriptionId, string protocol)
        {
            using (ICloudProvider cloudProvider = CreateCloudProvider(subscriptionId, storageAccountName, DefaultProtocol))
            {
                AccountMetadata accountMetadata = cloudProvider.GetAccountMetadata();
                return (AzureAccountMetadata)accountMetadata;
            }
        }

        public IEnumerable<CloudItem> ListContainers(Guid subscriptionId, string storageAccountName)
        {
            using (ICloudProvider cloudProvider = CreateCloudProvider(subscriptionId, storageAccountName, DefaultProtocol))
            {
                return cloudProvider.ListContainers();
            }
        }

        public IEnumerable<CloudItem> ListFolders(Guid subscriptionId, string storageAccountName, string containerName)
        {
            using (ICloudProvider cloudProvider = CreateCloudProvider(subscriptionId, storageAccountName, DefaultProtocol))
            {
                // Passing an empty string as the second argument lists folders starting at the
                // container's root.
                return cloudProvider.ListFolders(containerName, string.Empty);
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Builds a throwaway account with no AccountId or DisplayName, so browsing works for
        /// storage accounts that were never registered and nothing is written to configuration.
        /// </summary>
        private ICloudProvider CreateCloudProvider(Guid subscriptionId, string storageAccountName, string protocol)
        {
            ManagementCertificateConfiguration managementCertificate = _managementCertificatesStorageService.GetCertificate(subscriptionId);

            IAzureStorageManagementClientWrapper managementClient = CreateStorageManagementClientWrapper(managementCertificate);
            string storageAccountKey = managementClient.GetStorageAccountPrimaryKey(storageAccountName);

            // The credentials built here match those in RegisterCloudAccount except for the
            // caller-chosen protocol, so both paths reach the same endpoint.
            var cloudAccount = new CloudAccount
            {
                Credentials = new WindowsAzureCredentials
                {
                    AccountName = storageAccountName,
                    AccountKey = storageAccountKey,
                    Protocol = protocol,
                    EndpointSuffix = ExtractEndpointSuffix(managementCertificate)
                },
                CloudType = CloudType.Azure
            };

            ICloudProvider cloudProvider = _cloudProviderFactory.Create(cloudAccount, null);

            return cloudProvider;
        }

        /// <summary>
        /// Convenience overload for callers that only need the client and not the certificate
        /// itself.
        /// </summary>
        private IAzureStorageManagementClientWrapper CreateStorageManagementClientWrapper(Guid subscriptionId)
        {
            ManagementCertificateConfiguration managementCertificate = _managementCertificatesStorageService.GetCertificate(subscriptionId);
            IAzureStorageManagementClientWrapper managementClient = CreateStorageManagementClientWrapper(managementCertificate);
            return managementClient;
        }

        private IAzureStorageManagementClientWrapper CreateStorageManagementClientWrapper(ManagementCertificateConfiguration managementCertificate)
        {
            // ServiceManagementUrl must be an absolute URI, otherwise the Uri constructor throws
            // before any client is created.
            var managementUrl = new Uri(managementCertificate.ServiceManagementUrl);
            IAzureStorageManagementClientWrapper managementClient = _wrapperFactory.CreateAzureStorageManagementClientWrapper
            (
                managementCertificate.SubscriptionId,
                managementCertificate.Data,
                managementUrl
            );
            return managementClient;
        }

        /// <summary>
        /// Order of precedence: a non-empty FailbackEndpointSuffix stored on the certificate wins,
        /// then the suffix parsed from the management host, and otherwise the call fails.
        /// </summary>
        private static string ExtractEndpointSuffix(ManagementCertificateConfiguration managementCertificate)
        {
            if (!string.IsNullOrEmpty(managementCertificate.FailbackEndpointSuffix))
            {
                return managementCertificate.FailbackEndpointSuffix;
            }

            // Only the host is matched, so any path or port in the management URL has no effect on
            // the suffix.
            string managementHost = new Uri(managementCertificate.ServiceManagementUrl).Host;
            Match match = ExpectedManagementHostPattern.Match(managementHost);
            if (match.Success)
            {
                return match.Groups["endpointSuffix"].Value;
            }

            // The localized message names the subscription by name and id so the user can see
            // which certificate has an unrecognized management host.
            string message = SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.AzureCertificateEndpointSuffixNotRecognized, managementCertificate.SubscriptionName, managementCertificate.SubscriptionId);
            throw new WindowsAzureStorageException(message);
        }
        #endregion
    }
}
