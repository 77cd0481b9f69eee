/*
 * The Core's cloud storage service, configured through CloudServiceConfiguration. It browses the
 * containers, folders and files of a cloud location, moves files and folders up and down, deletes
 * them, and keeps the configured cloud accounts. It also serves Amazon seed jobs, EC2 environment
 * lookup and Glacier retrieval. Each upload and download takes a cancellation token and a callback
 * that receives ulong progress values, and an account can be read with its sensitive data cleared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.Amazon.Glacier;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Virtualization.EC2;
using Replay.Core.Contracts.AmazonSeeding;
using Replay.Core.Contracts.Backup.Locations;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Cloud
{
    public interface ICloudService : IConfigurableService<CloudServiceConfiguration>
    {
        /// <summary>
        /// Takes only an account id, while every other listing takes a CloudLocation.
        /// </summary>
        IEnumerable<CloudItem> ListContainers(Guid accountId);

        IEnumerable<CloudItem> ListFolders(CloudLocation cloudLocation);

        IEnumerable<CloudItem> ListFiles(CloudLocation cloudLocation);

        IEnumerable<CloudItem> ListItems(CloudLocation cloudLocation);

        IEnumerable<CloudItem> ListAllItems(CloudLocation cloudLocation);

        void UploadFile(string filePath, CloudLocation cloudLocation, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        void UploadFolder(string folderPath, CloudLocation cloudLocation, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        void DownloadFile(string targetPath, CloudLocation cloudLocation, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        void DownloadFolder(string targetPath, CloudLocation cloudLocation, FileLoadOption fileLoadOption, CancellationToken token, Action<ulong> progressCallback);

        void DeleteContainer(CloudLocation cloudLocation);

        void DeleteFolder(CloudLocation cloudLocation);

        void DeleteFile(CloudLocation cloudLocation);

        Guid AddConfigurationAccount(CloudAccount account);

        /// <summary>
        /// restoreAccountSensitiveInformation is the counterpart of the clearing flag on
        /// GetCloudAccount.
        /// </summary>
        void UpdateConfigurationAccount(CloudAccount account, bool restoreAccountSensitiveInformation);

        /// <summary>
        /// Takes the account's Guid id, although the parameter is named accountName.
        /// </summary>
        void DeleteConfigurationAccount(Guid accountName);

        /// <summary>
        /// clearAccountSensitiveInformation defaults to false, so a plain call asks for the account
        /// without clearing anything.
        /// </summary>
        CloudAccount GetCloudAccount(Guid accountId, bool clearAccountSensitiveInformation = false);

        void VerifyConnect(CloudAccount account);

        Ec2VpcInfoCollection GetEc2Environment(Guid accountId, string region, string zone);

        /// <summary>
        /// ValidateRequest, CreateJob and UpdateJob all take the same AmazonSeedJobRequest.
        /// UpdateJob and CancelJob name a job by a string id, and CancelJob also needs the account.
        /// </summary>
        void ValidateRequest(AmazonSeedJobRequest request);

        void CreateJob(AmazonSeedJobRequest request);

        void UpdateJob(string jobId, AmazonSeedJobRequest request);

        void CancelJob(Guid accountId, string jobId);

        IEnumerable<SeedJob> SeedJobList(Guid accountId);

        bool IsArchiveAvailable(CloudAccount account);

        /// <summary>
        /// Takes the job id as a string, the type StartAmazonGlacierRetrievalJob returns. It also
        /// takes a flag for the request timeout and a cancellation token.
        /// </summary>
        AmazonGlacierJobInfo GetAmazonGlacierJobInfo(string jobId, AmazonCloudBackupLocation location, bool useRequestTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// Starts retrieval of one archive at the chosen tier for the given location and returns a
        /// string id.
        /// </summary>
        string StartAmazonGlacierRetrievalJob(string archiveId, AmazonGlacierTier tier, AmazonCloudBackupLocation location);
    }
}
