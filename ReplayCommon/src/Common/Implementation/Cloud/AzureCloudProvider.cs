/*
 * Maps the generic cloud operations onto Azure blob storage: containers are blob containers, and
 * objects are block blobs named by object keys. Listings read flat pages of blobs until no
 * continuation token is left, and check cancellation before each page. Copies are started on the
 * service and polled until they leave the pending state. The blob client is built on first use
 * from the account's credentials, the endpoint setting and the request timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.RetryPolicies;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Settings;

namespace Replay.Common.Implementation.Cloud
{
    /// <summary>
    /// Azure blob storage: containers are blob containers of the storage account, objects block blobs. The account's blob
    /// service is at its host in the cloud, or, when the application setting "AzureBlobEndpoint" names an address, at that
    /// address with the account's name as the first part of the path.
    /// </summary>
    public class AzureCloudProvider : CloudProviderBase
    {
        public const string BlobEndpointSettingName = "AzureBlobEndpoint";

        /// <summary>
        /// Used whenever the credentials name no suffix, both for the account's host and in the
        /// account metadata.
        /// </summary>
        private const string DefaultEndpointSuffix = "core.windows.net";

        private readonly WindowsAzureCredentials _credentials;
        /// <summary>
        /// Built only when Client is first read, so the constructor reads no setting and opens no
        /// connection.
        /// </summary>
        private readonly Lazy<CloudBlobClient> _client;

        public AzureCloudProvider(WindowsAzureCredentials credentials, string containerName, bool isMounted, bool useRequestTimeout, CancellationToken cancellationToken)
            : base(containerName, isMounted, useRequestTimeout, cancellationToken)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            _credentials = credentials;
            _client = new Lazy<CloudBlobClient>(CreateClient);
        }

        private CloudBlobClient Client
        {
            get { return _client.Value; }
        }

        private string EndpointSuffix
        {
            get { return string.IsNullOrWhiteSpace(_credentials.EndpointSuffix) ? DefaultEndpointSuffix : _credentials.EndpointSuffix; }
        }

        public override IEnumerable<CloudItem> ListContainers()
        {
            // Each container becomes a folder item named by itself. Its last change is given in
            // UTC, or left null when the service reports none.
            return Client.ListContainers()
                .Select(container => new CloudItem
                {
                    Name = container.Name,
                    Path = container.Name,
                    IsFolder = true,
                    LastModified = container.Properties.LastModified.HasValue ? container.Properties.LastModified.Value.UtcDateTime : (DateTime?)null
                })
                .ToList();
        }

        public override void DeleteContainer(string containerName)
        {
            // A container that does not exist is not an error.
            Client.GetContainerReference(containerName).DeleteIfExists();
        }

        public override void CopyFile(string sourceContainerName, string sourcePath, string targetContainerName, string targetPath)
        {
            var source = Client.GetContainerReference(sourceContainerName).GetBlockBlobReference(ToObjectName(sourcePath));
            var target = Client.GetContainerReference(targetContainerName).GetBlockBlobReference(ToObjectName(targetPath));
            // StartCopy only starts the copy on the service. FetchAttributes reads the copy's
            // state into the target's CopyState.
            target.StartCopy(source);
            target.FetchAttributes();
            // Polls once a second while the copy is pending, checking cancellation before each
            // wait. A null copy state ends the wait and counts as done.
            while (target.CopyState != null && target.CopyState.Status == CopyStatus.Pending)
            {
                CancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(TimeSpan.FromSeconds(1));
                target.FetchAttributes();
            }

            // Any final state other than success, such as failed or aborted, throws with the
            // service's description.
            if (target.CopyState != null && target.CopyState.Status != CopyStatus.Success)
            {
                throw new IOException("Copying the blob '" + sourcePath + "' failed: " + target.CopyState.StatusDescription);
            }
        }

        /// <summary>
        /// Reading the service properties proves the account key; a wrong key or an unreachable account throws.
        /// </summary>
        public override void VerifyConnect()
        {
            Client.GetServiceProperties();
        }

        public override AccountMetadata GetAccountMetadata()
        {
            // The account's name and its suffix, the default one when the credentials give none,
            // describe where the account lives.
            return new AzureAccountMetadata { StorageAccountName = _credentials.AccountName, EndpointSuffix = EndpointSuffix };
        }

        protected override IEnumerable<CloudItem> ListObjects(string containerName, string prefix)
        {
            var container = Client.GetContainerReference(containerName);
            BlobContinuationToken token = null;
            do
            {
                CancellationToken.ThrowIfCancellationRequested();
                // A flat listing (true) returns the blobs under every virtual folder in the
                // prefix, with no directory entries. Null for the page size leaves it to the
                // service.
                var segment = container.ListBlobsSegmented(prefix, true, BlobListingDetails.None, null, token, null, null);
                // OfType keeps only blobs, so any other item in a page is skipped.
                foreach (var blob in segment.Results.OfType<CloudBlob>())
                {
                    yield return ToFileItem(
                        blob.Name,
                        blob.Properties.Length,
                        blob.Properties.LastModified.HasValue ? blob.Properties.LastModified.Value.UtcDateTime : (DateTime?)null);
                }

                // A null token means the last page has been read.
                token = segment.ContinuationToken;
            }
            while (token != null);
        }

        protected override void EnsureContainer(string containerName)
        {
            // An existing container is left as it is.
            Client.GetContainerReference(containerName).CreateIfNotExists();
        }

        protected override void UploadObject(string containerName, string objectName, Stream content, CancellationToken cancellationToken)
        {
            var blob = Client.GetContainerReference(containerName).GetBlockBlobReference(objectName);
            // The async upload is waited on, so this method blocks until the blob has been written
            // or the token cancels it.
            blob.UploadFromStreamAsync(content, null, null, null, cancellationToken).GetAwaiter().GetResult();
        }

        protected override Stream OpenObjectReader(string containerName, string objectName, CancellationToken cancellationToken)
        {
            var blob = Client.GetContainerReference(containerName).GetBlockBlobReference(objectName);
            // The caller owns the returned stream and must dispose it.
            return blob.OpenReadAsync(null, null, null, cancellationToken).GetAwaiter().GetResult();
        }

        protected override void DeleteObject(string containerName, string objectName)
        {
            // A missing blob is not an error.
            Client.GetContainerReference(containerName).GetBlockBlobReference(objectName).DeleteIfExists();
        }

        protected override bool TryGetObjectSize(string containerName, string objectName, out long size)
        {
            var blob = Client.GetContainerReference(containerName).GetBlockBlobReference(objectName);
            // Exists also fills in the blob's properties, so Length can be read without another
            // request.
            if (!blob.Exists())
            {
                size = 0;
                return false;
            }

            size = blob.Properties.Length;
            return true;
        }

        private CloudBlobClient CreateClient()
        {
            // Every protocol but "http", in any case and including null or empty, means HTTPS. For
            // example, "HTTP" gives plain HTTP, and null gives HTTPS.
            bool useHttps = !string.Equals(_credentials.Protocol, "http", StringComparison.OrdinalIgnoreCase);
            var credentials = new StorageCredentials(_credentials.AccountName, _credentials.AccountKey);
            var endpoint = new ApplicationConfigService().GetValueFromAppSettings(BlobEndpointSettingName);
            var client = string.IsNullOrWhiteSpace(endpoint)
                ? new CloudStorageAccount(credentials, EndpointSuffix, useHttps).CreateCloudBlobClient()
                : new CloudBlobClient(new Uri(endpoint.TrimEnd('/') + "/" + _credentials.AccountName), credentials);
            if (UseRequestTimeout)
            {
                // Both the server's timeout and the client's total time for a call, retries
                // included, are RequestTimeout. Failed requests are retried up to three times,
                // with a back-off that starts at 2 seconds.
                client.DefaultRequestOptions.ServerTimeout = RequestTimeout;
                client.DefaultRequestOptions.MaximumExecutionTime = RequestTimeout;
                client.DefaultRequestOptions.RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(2), 3);
            }

            return client;
        }
    }
}
