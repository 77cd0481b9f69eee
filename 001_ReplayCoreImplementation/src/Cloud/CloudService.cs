/*
 * Manages the cloud accounts kept in this service's configuration and passes storage, EC2, Amazon
 * seeding and Glacier requests to providers made by a factory. Adding, updating, deleting and
 * reading accounts all run under one ReaderWriterLockSlim. The overridden ReadConfiguration and
 * WriteConfiguration take that same lock again, which its recursion policy allows. Storage calls
 * open a provider for each call, chosen by account id, by location (account id plus container) or
 * by an account object, and dispose it when the call ends. Each successful account change writes
 * the whole configuration first and then raises CloudAccountConfigurationChangedEvent.
 */
namespace Replay.Core.Implementation.Cloud
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using global::Cloud.Common.Contracts.Serialization;
    using Replay.Common.Contracts.Cloud;
    using Replay.Common.Contracts.Cloud.Amazon;
    using Replay.Common.Contracts.Cloud.Amazon.Glacier;
    using Replay.Common.Contracts.Cloud.Amazon.Seeding;
    using Replay.Common.Contracts.Cloud.Credentials;
    using Replay.Common.Contracts.Cloud.Metadata;
    using Replay.Common.Contracts.Virtualization.EC2;
    using Replay.Common.Implementation.Cloud;
    using Replay.Common.Implementation.Virtualization.EC2Api;
    using Replay.Core.Contracts.AmazonSeeding;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.Clouds;
    using Replay.Core.Implementation.Agents;
    using Replay.Localization.Base.Contracts;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "it is correct!")]
    public sealed class CloudService
        : ConfigurableService<CloudServiceConfiguration>, ICloudService
    {
        #region Public Constants

        /// <summary>
        /// Name under which the base class stores this service's configuration; the constructor
        /// passes it to the base.
        /// </summary>
        public const string CloudConfigurationName = "CloudServiceConfiguration";

        #endregion

        #region Private Fields

        /// <summary>
        /// Creates the short-lived providers used by the storage, verification, metadata, seeding
        /// and Glacier calls.
        /// </summary>
        private readonly ICloudProviderFactory _cloudProviderFactory;

        /// <summary>
        /// Used only by GetEc2Environment, to open an EC2 server for a region and zone.
        /// </summary>
        private readonly IEC2ServerFactory _ec2ServerFactory;

        /// <summary>
        /// Guards configuration reads and writes. Recursion is supported because the account
        /// methods hold the write lock while calling ReadConfiguration and WriteConfiguration,
        /// which enter the lock again on the same thread. GetEc2Environment likewise reaches
        /// ReadConfiguration through GetCloudAccount's read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;

        /// <summary>
        /// Raises CloudAccountConfigurationChangedEvent after each account add, update or delete
        /// has been written.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;

        #endregion

        #region Constructor

        public CloudService(
            IConfigurationService configurationService,
            ICloudProviderFactory cloudProviderFactory,
            IEC2ServerFactory ec2ServerFactory,
            IEventGenerator eventGenerator)
            : base(configurationService, CloudConfigurationName, true)
        {
            _cloudProviderFactory = cloudProviderFactory;
            _ec2ServerFactory = ec2ServerFactory;
            _eventGenerator = eventGenerator;
            _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #endregion

        #region ICloudService Members

        public IEnumerable<CloudItem> ListContainers(Guid accountId)
        {
            // The provider is opened for the account alone, with no container, and is disposed as
            // soon as the listing returns.
            using (var cloudProvider = CreateCloudProvider(accountId))
            {
                return cloudProvider.ListContainers();
            }
        }

        public IEnumerable<CloudItem> ListFolders(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Lists the folders under Path inside ContainerName, using a provider bound to the
                // location's account and container.
                return cloudProvider.ListFolders(cloudLocation.ContainerName, cloudLocation.Path);
            }
        }

        public IEnumerable<CloudItem> ListFiles(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                return cloudProvider.ListFiles(cloudLocation.ContainerName, cloudLocation.Path);
            }
        }

        public IEnumerable<CloudItem> ListItems(CloudLocation cloudLocation)
        {
            // Folders come first, then files. Each listing opens and disposes its own provider, so
            // every call creates two providers.
            return ListFolders(cloudLocation).Concat(ListFiles(cloudLocation));
        }

        public IEnumerable<CloudItem> ListAllItems(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Only the container name is passed, so Path plays no part in what is listed.
                return cloudProvider.ListAllItems(cloudLocation.ContainerName);
            }
        }

        public void UploadFile(
            string filePath,
            CloudLocation cloudLocation,
            FileLoadOption fileLoadOption,
            CancellationToken token,
            Action<ulong> progressCallback)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // The remote name is the location path joined with the local file name. For
                // example, filePath C:\data\a.bak with Path backups gives backups\a.bak on
                // Windows. The token and the progress callback go straight to the provider.
                cloudProvider.UploadFile(
                    cloudLocation.ContainerName,
                    filePath,
                    System.IO.Path.Combine(cloudLocation.Path, System.IO.Path.GetFileName(filePath)),
                    fileLoadOption,
                    token,
                    progressCallback);
            }
        }

        public void UploadFolder(
            string folderPath,
            CloudLocation cloudLocation,
            FileLoadOption fileLoadOption,
            CancellationToken token,
            Action<ulong> progressCallback)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Unlike UploadFile, the location path is passed unchanged as the target, with no
                // name appended.
                cloudProvider.UploadFolder(
                    cloudLocation.ContainerName,
                    folderPath,
                    cloudLocation.Path,
                    fileLoadOption,
                    token,
                    progressCallback);
            }
        }

        public void DownloadFile(
            string targetPath,
            CloudLocation cloudLocation,
            FileLoadOption fileLoadOption,
            CancellationToken token,
            Action<ulong> progressCallback)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Here Path is the remote source and targetPath the local destination, the reverse
                // of the upload argument order.
                cloudProvider.DownloadFile(
                    cloudLocation.ContainerName,
                    cloudLocation.Path,
                    targetPath,
                    fileLoadOption,
                    token,
                    progressCallback);
            }
        }

        public void DownloadFolder(
            string targetPath,
            CloudLocation cloudLocation,
            FileLoadOption fileLoadOption,
            CancellationToken token,
            Action<ulong> progressCallback)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Same argument order as DownloadFile, applied to a remote folder.
                cloudProvider.DownloadFolder(
                    cloudLocation.ContainerName,
                    cloudLocation.Path,
                    targetPath,
                    fileLoadOption,
                    token,
                    progressCallback);
            }
        }


        public void DeleteContainer(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                // Only the container name is used; Path is ignored.
                cloudProvider.DeleteContainer(cloudLocation.ContainerName);
            }
        }

        public void DeleteFolder(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                cloudProvider.DeleteFolder(cloudLocation.ContainerName, cloudLocation.Path);
            }
        }

        public void DeleteFile(CloudLocation cloudLocation)
        {
            using (var cloudProvider = CreateCloudProvider(cloudLocation))
            {
                cloudProvider.DeleteFile(cloudLocation.ContainerName, cloudLocation.Path);
            }
        }
        /// <summary>
        /// Stores the passed object itself and returns its id, which can differ from the id it came
        /// with. The display name is trimmed and compared without regard to case. An account with
        /// the same cloud type, credentials and metadata as a stored one is refused.
        /// </summary>
        public Guid AddConfigurationAccount(CloudAccount account)
        {
            if (!string.IsNullOrEmpty(account.DisplayName))
            {
                // Trimming before the check means " Backup " and "backup" count as the same name.
                account.DisplayName = account.DisplayName.Trim();
            }
            // The lock is held across the read, the checks and the write, so two concurrent adds
            // cannot both pass the duplicate checks on the same snapshot.
            _lock.EnterWriteLock();
            try
            {
                var config = ReadConfiguration();

                if (config.Accounts.SingleOrDefault(x => string.Equals(x.DisplayName, account.DisplayName, StringComparison.OrdinalIgnoreCase))
                    != null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        CoreCloudLocalization.Culture,
                        CoreCloudLocalization.AccountWithSameNameExists,
                        account.DisplayName));
                }

                // Runs before the credentials check, so SMB share accounts are compared using the
                // metadata their provider reports. It opens a provider while the write lock is
                // held.
                UpdateAccountMetadata(account);

                // check creds already exists; the stored accounts are read afresh, so the metadata is compared by value
                var existingAccount = config.Accounts.FirstOrDefault(a => a.CloudType == account.CloudType
                                                                          && Equals(a.Credentials, account.Credentials)
                                                                          && HaveSameMetadata(a, account));

                if (existingAccount != null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        CoreCloudLocalization.Culture,
                        CoreCloudLocalization.AccountWithSameCredentialsExists,
                        existingAccount.DisplayName));
                }

                // if id is zero generate one
                if (account.AccountId == Guid.Empty)
                {
                    account.AccountId = Guid.NewGuid();
                }
                else if (config.Accounts.SingleOrDefault(x => x.AccountId == account.AccountId) != null)
                {
                    // account with the guid  exists so create new one and fix the display name if needed
                    var oldGuid = account.AccountId;

                    // An id that is already taken is replaced rather than rejected, so callers
                    // must use the returned id.
                    account.AccountId = Guid.NewGuid();

                    // if display name uses id as name 
                    if (!string.IsNullOrEmpty(account.DisplayName))
                    {
                        // Any occurrence of the old id's text in the name is rewritten; for
                        // example, "Share {old id}" becomes "Share {new id}". Names that do not
                        // contain the old id are unchanged.
                        account.DisplayName = account.DisplayName.Replace(oldGuid.ToString(), account.AccountId.ToString());
                    }
                }

                config.Accounts.Add(account);

                // Re-enters the write lock already held. The event below is raised only if this
                // write does not throw.
                WriteConfiguration(config);

                this._eventGenerator.GenerateEvent<CloudAccountConfigurationChangedEvent, CloudEventDetailsInfo>(new CloudEventDetailsInfo());

                return account.AccountId;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces the stored account that has the same id with the passed object. Its name must
        /// not match another account's name, ignoring case. No other account may share its
        /// credentials and metadata. With restoreAccountSensitiveInformation set, the stored
        /// credentials supply their sensitive parts to the incoming ones, the counterpart of
        /// GetCloudAccount's clear flag.
        /// </summary>
        public void UpdateConfigurationAccount(CloudAccount account, bool restoreAccountSensitiveInformation)
        {
            if (!string.IsNullOrEmpty(account.DisplayName))
            {
                account.DisplayName = account.DisplayName.Trim();
            }
            _lock.EnterWriteLock();
            try
            {
                var config = ReadConfiguration();

                var existedAccount = config.GetAccountById(account.AccountId);
                // An unknown id is an error; this method never adds an account.
                if (existedAccount == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        CoreCloudLocalization.AccountNotFound,
                        account.AccountId));
                }

                // The account's own entry is excluded, so keeping its name, or only changing its
                // case, is allowed.
                var accountWithSameName = config.Accounts
                    .SingleOrDefault(x => string.Equals(x.DisplayName, account.DisplayName, StringComparison.OrdinalIgnoreCase)
                                          && account.AccountId != x.AccountId);
                if (accountWithSameName != null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        CoreCloudLocalization.Culture,
                        CoreCloudLocalization.AccountWithSameNameExists,
                        account.DisplayName));
                }

                // For SMB share accounts the stored metadata is copied over rather than fetched
                // again, so no provider is opened here. Other cloud types keep what the caller
                // sent.
                UpdateAccountMetadata(account, existedAccount);

                // check creds already exists; the metadata is compared by value, as in AddConfigurationAccount
                var existingAccount = config.Accounts.FirstOrDefault(a => a.Credentials.Equals(account.Credentials)
                                                                           && HaveSameMetadata(a, account)
                                                                           && a.AccountId != account.AccountId);
                if (existingAccount != null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        CoreCloudLocalization.Culture,
                        CoreCloudLocalization.AccountWithSameCredentialsExists,
                        existingAccount.DisplayName));
                }
                // The credentials check above compared the credentials as received, before this
                // restore.
                if (restoreAccountSensitiveInformation)
                {
                    account.Credentials.RestoreAccountSensitiveInformation(existedAccount.Credentials);
                }
                // Removing and then adding moves the account to the end of the list.
                config.Accounts.Remove(existedAccount);
                config.Accounts.Add(account);
                WriteConfiguration(config);
                this._eventGenerator.GenerateEvent<CloudAccountConfigurationChangedEvent, CloudEventDetailsInfo>(new CloudEventDetailsInfo());
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes the account with this id and fails if there is none. The event follows the
        /// write.
        /// </summary>
        public void DeleteConfigurationAccount(Guid accountName)
        {
            _lock.EnterWriteLock();
            try
            {
                CloudServiceConfiguration config = ReadConfiguration();
                CloudAccount item = config.GetAccountById(accountName);
                if (item == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        CoreCloudLocalization.AccountNotFound,
                        accountName));
                }
                config.Accounts.Remove(item);
                WriteConfiguration(config);
                this._eventGenerator.GenerateEvent<CloudAccountConfigurationChangedEvent, CloudEventDetailsInfo>(new CloudEventDetailsInfo());
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }


        /// <summary>
        /// Returns the stored account with this id or throws. Clearing changes only the returned
        /// object; nothing is written back to the configuration.
        /// </summary>
        public CloudAccount GetCloudAccount(Guid accountId, bool clearAccountSensitiveInformation)
        {
            _lock.EnterReadLock();
            try
            {
                var serviceConfiguration = ReadConfiguration();
                var account = serviceConfiguration.GetAccountById(accountId);

                if (account == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        CoreCloudLocalization.AccountNotFound,
                        accountId));
                }

                if (clearAccountSensitiveInformation)
                {
                    account.Credentials.ClearAccountSensitiveInformation();
                }
                return account;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
        /// <summary>
        /// Builds the provider from the passed account object rather than by looking up an id, then
        /// asks it to check the connection.
        /// </summary>
        public void VerifyConnect(CloudAccount account)
        {
            using (var cloudProvider = CreateCloudProvider(account))
            {
                cloudProvider.VerifyConnect();
            }
        }

        /// <summary>
        /// Wraps the base read in the read lock. When an account method already holds the write
        /// lock, the recursive policy lets the same thread enter.
        /// </summary>
        public override CloudServiceConfiguration ReadConfiguration()
        {
            _lock.EnterReadLock();
            try
            {
                return base.ReadConfiguration();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Same wrapping for writes; the account methods call this while already holding the write
        /// lock.
        /// </summary>
        public override void WriteConfiguration(CloudServiceConfiguration config)
        {
            _lock.EnterWriteLock();
            try
            {
                base.WriteConfiguration(config);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Lists the EC2 security groups of a zone for an Amazon account. The region string is
        /// parsed with Enum.TryParse without ignoring case, and a value that does not parse raises
        /// ArgumentException.
        /// </summary>
        public Ec2VpcInfoCollection GetEc2Environment(Guid accountId, string region, string zone)
        {
            Common.Contracts.Metadata.EC2.EC2Region ec2Region;
            if (!Enum.TryParse(region, out ec2Region))
            {
                throw new ArgumentException(Export.ExportLocalization.RegionArgumentIsInvalid);
            }

            // Read without clearing, because the credentials are needed to connect.
            var account = GetCloudAccount(accountId, false);

            if (account == null || account.CloudType != CloudType.AmazonCloud)
            {
                throw new ArgumentException(CoreCloudLocalization.InvalidAccount);
            }

            // The server is built for the parsed region and the zone, using the account's
            // credentials cast to AmazonCredentials.
            using (IEC2Server ec2Server = _ec2ServerFactory.Create(new EC2BasicLocation() { Region = ec2Region, Zone = zone }, (AmazonCredentials)account.Credentials))
            {
                var result = new Ec2VpcInfoCollection();

                // The groups are copied into a new collection before the server is disposed.
                foreach (var item in ec2Server.DescribeSecurityGroups(zone))
                {
                    result.Add(item);
                }

                return result;
            }
        }
        #endregion

        /// <summary>
        /// ValidateRequest and CreateJob pass the bucket from GetBucketName as the provider's
        /// container; UpdateJob, CancelJob and SeedJobList pass none.
        /// </summary>
        public void ValidateRequest(AmazonSeedJobRequest request)
        {
            using (var provider = GetAmazonProvider(request.AccountId, GetBucketName(request.Request)))
            {
                provider.ValidateRequest(request.Request);
            }
        }
        public void CreateJob(AmazonSeedJobRequest request)
        {
            using (var provider = GetAmazonProvider(request.AccountId, GetBucketName(request.Request)))
            {
                provider.CreateJob(request.Request);
            }
        }

        public void UpdateJob(string jobId, AmazonSeedJobRequest request)
        {
            using (var provider = GetAmazonProvider(request.AccountId))
            {
                provider.UpdateJob(jobId, request.Request);
            }
        }
        public void CancelJob(Guid accountId, string jobId)
        {
            using (var provider = GetAmazonProvider(accountId))
            {
                provider.CancelJob(jobId);
            }
        }


        /// <summary>
        /// Returns the provider's job list; the provider is disposed when this method returns.
        /// </summary>
        public IEnumerable<SeedJob> SeedJobList(Guid accountId)
        {
            using (var provider = GetAmazonProvider(accountId))
            {
                return provider.SeedJobList();
            }
        }

        /// <summary>
        /// Compares two accounts' metadata by value: by its data contract, as it is stored.
        /// </summary>
        private static bool HaveSameMetadata(CloudAccount first, CloudAccount second)
        {
            return SerializationHelper.SerializeToString(first.AccountMetadata, typeof(AccountMetadata))
                   == SerializationHelper.SerializeToString(second.AccountMetadata, typeof(AccountMetadata));
        }

        /// <summary>
        /// Chooses the bucket by request type: an ImportJobRequest gives Bucket. Any other request
        /// is cast to ExportJobRequest and gives Options.ExportBucket.
        /// </summary>
        private static string GetBucketName(SeedJobRequest request)
        {
            var importJobRequest = request as ImportJobRequest;
            if (importJobRequest == null)
            {
                var exportJobRequest = request as ExportJobRequest;
                return exportJobRequest.Options.ExportBucket;
            }

            return importJobRequest.Bucket;
        }

        /// <summary>
        /// Builds the provider from the account object and asks it whether archive storage is
        /// available.
        /// </summary>
        public bool IsArchiveAvailable(CloudAccount account)
        {
            using (var cloudProvider = CreateCloudProvider(account))
            {
                return cloudProvider.IsArchiveAvailable();
            }
        }

        public Replay.Common.Contracts.Cloud.Amazon.Glacier.AmazonGlacierJobInfo GetAmazonGlacierJobInfo(
            string jobId,
            AmazonCloudBackupLocation location,
            bool useRequestTimeout,
            CancellationToken cancellationToken)
        {
            // Glacier providers come from CreateAmazonGlacier, built from the backup location
            // instead of an account id. The timeout flag and the token are passed through.
            using (var cloudProvider = _cloudProviderFactory.CreateAmazonGlacier(location, useRequestTimeout, cancellationToken))
            {
                return cloudProvider.GetGlacierJobInfo(jobId, location.ContainerName);
            }
        }

        public string StartAmazonGlacierRetrievalJob(string archiveId, AmazonGlacierTier tier, AmazonCloudBackupLocation location)
        {
            // Starting a retrieval uses no request timeout and cannot be cancelled. The returned
            // string is whatever the provider returns for the new job.
            using (var cloudProvider = _cloudProviderFactory.CreateAmazonGlacier(location, false, CancellationToken.None))
            {
                return cloudProvider.StartAmazonGlacierRetrievalJob(archiveId, tier, location.ContainerName);
            }
        }

        #region Internal Methods

        /// <summary>
        /// Nothing happens on a configuration change; each operation reads the configuration when
        /// it needs it.
        /// </summary>
        protected override void ApplyConfiguration(CloudServiceConfiguration oldConfiguration, CloudServiceConfiguration newConfiguration)
        {
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Only SMB share accounts get metadata here. On update, the stored account's metadata is
        /// copied; on add, it is fetched from a provider built from the account. Other cloud types
        /// are left as passed.
        /// </summary>
        private void UpdateAccountMetadata(CloudAccount targetAccount, CloudAccount sourceAccount = null)
        {
            if (targetAccount.CloudType == CloudType.SmbShare)
            {
                if(sourceAccount != null)
                {
                    targetAccount.AccountMetadata = sourceAccount.AccountMetadata;
                }else
                    targetAccount.AccountMetadata = GetAccountMetadata(targetAccount);
            }
        }

        private AccountMetadata GetAccountMetadata(CloudAccount account)
        {
            using (var cloudProvider = CreateCloudProvider(account))
            {
                return cloudProvider.GetAccountMetadata();
            }
        }

        /// <summary>
        /// Provider with no container; only ListContainers uses this overload.
        /// </summary>
        private ICloudProvider CreateCloudProvider(Guid accountId)
        {
            return _cloudProviderFactory.Create(accountId, null);
        }

        /// <summary>
        /// Binds the provider to the location's account and container.
        /// </summary>
        private ICloudProvider CreateCloudProvider(CloudLocation location)
        {
            return _cloudProviderFactory.Create(location.AccountId, location.ContainerName);
        }

        private ICloudProvider CreateCloudProvider(CloudAccount account)
        {
            return _cloudProviderFactory.Create(account, null);
        }

        /// <summary>
        /// bucketName becomes the provider's container, and is null when the caller names none.
        /// </summary>
        private IAmazonCloudProvider GetAmazonProvider(Guid accountId, string bucketName = null)
        {
            ICloudProvider provider = _cloudProviderFactory.Create(accountId, bucketName);

            IAmazonCloudProvider aws = provider as IAmazonCloudProvider;

            if (aws == null)
            {
                // The provider is disposed before throwing, so a provider of the wrong type is not
                // left open.
                provider.Dispose();
                throw new InvalidOperationException(CoreCloudLocalization.SpecifiedAccountIsNotAmazone);
            }

            return aws;
        }

        #endregion Private Methods

    }
}
