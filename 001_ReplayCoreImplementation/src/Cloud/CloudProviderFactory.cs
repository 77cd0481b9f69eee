/*
 * Builds cloud provider objects for an account and container name. The account is either passed in
 * directly or looked up by id from a backup location through the cloud service. Every public
 * method ends in the same CreateInternal call and differs only in the flag, timeout and
 * cancellation arguments it passes. The cloud service is resolved from the container on first use,
 * not when the factory is constructed.
 */
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon.Glacier;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.CloudCommunication;
using System;
using System.Threading;

namespace Replay.Core.Implementation.Cloud
{
    public partial class CloudProviderFactory : ICloudProviderFactory
    {
        /// <summary>
        /// Defers the container resolution until CloudService is first read, and then fetches the
        /// service once. The default Lazy mode lets only one thread run the resolution.
        /// </summary>
        private readonly Lazy<ICloudService> _lazyCloudService;

        public CloudProviderFactory(IContainer container)
        {
            _lazyCloudService = new Lazy<ICloudService>(container.Resolve<ICloudService>);
        }

        private ICloudService CloudService
        {
            get { return _lazyCloudService.Value; }
        }

        public ICloudProvider Create(Guid accountId, string containerName)
        {
            CloudAccount cloudAccount = CloudService.GetCloudAccount(accountId);
            return CreateInternal(cloudAccount, containerName, false);
        }

        public IAmazonGlacierCloudProvider CreateAmazonGlacier(
            AmazonCloudBackupLocation backupLocation,
            bool useRequestTimeout,
            CancellationToken cancellationToken)
        {
            CloudAccount cloudAccount = CloudService.GetCloudAccount(backupLocation.AccountId);
            // The result is cast to the Glacier interface, so an InvalidCastException follows if
            // CreateInternal returns a provider of another type for this account.
            return (IAmazonGlacierCloudProvider) CreateInternal(cloudAccount, backupLocation.ContainerName, false, true, useRequestTimeout, cancellationToken);
        }

        public ICloudProvider Create(CloudBackupLocation backupLocation)
        {
            CloudAccount cloudAccount = CloudService.GetCloudAccount(backupLocation.AccountId);
            return CreateInternal(cloudAccount, backupLocation.ContainerName, false);
        }

        public ICloudProvider Create(CloudAccount cloudAccount, string containerName)
        {
            return CreateInternal(cloudAccount, containerName, false);
        }

        public ICloudProvider CreateMounted(CloudBackupLocation backupLocation)
        {
            CloudAccount cloudAccount = CloudService.GetCloudAccount(backupLocation.AccountId);
            // Differs from Create(CloudBackupLocation) only in passing true as the third argument.
            return CreateInternal(cloudAccount, backupLocation.ContainerName, true);
        }

        public ICloudProvider CreateRetried(CloudBackupLocation backupLocation, CancellationToken cancellationToken)
        {
            CloudAccount cloudAccount = CloudService.GetCloudAccount(backupLocation.AccountId);
            // Unlike CreateAmazonGlacier, it passes false as the fourth argument and fixes the
            // fifth at true, along with the caller's cancellation token.
            return CreateInternal(cloudAccount, backupLocation.ContainerName, false, false, true, cancellationToken);
        }
    }
}
