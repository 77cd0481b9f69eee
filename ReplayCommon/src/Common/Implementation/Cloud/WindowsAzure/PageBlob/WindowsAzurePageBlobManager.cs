/*
 * Reaches the blobs of one Azure storage account with its name and key. The blob client is built
 * on first use from the credentials. Listing walks a container folder page by page, deleting
 * tolerates a missing blob, and copying starts a server-side page blob copy and polls its state
 * every five seconds. The cancellation token given at construction is checked by each operation,
 * and while a copy is pending it also aborts the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    /// <summary>
    /// The blobs of an Azure storage account, reached with the account's name and key.
    /// </summary>
    public class WindowsAzurePageBlobManager : IWindowsAzurePageBlobManager
    {
        /// <summary>
        /// Used when the credentials give no endpoint suffix (null, empty or whitespace).
        /// </summary>
        private const string DefaultEndpointSuffix = "core.windows.net";

        private readonly WindowsAzureCredentials _credentials;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// The client is built once, on the first call that needs it, so the constructor does no
        /// work beyond checking that credentials are not null.
        /// </summary>
        private readonly Lazy<CloudBlobClient> _client;

        public WindowsAzurePageBlobManager(WindowsAzureCredentials credentials, CancellationToken cancellationToken)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            _credentials = credentials;
            _cancellationToken = cancellationToken;
            _client = new Lazy<CloudBlobClient>(CreateClient);
        }

        public IDictionary<string, string> ListBlobs(StorageAccountLocalPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var blobs = new Dictionary<string, string>();
            var container = _client.Value.GetContainerReference(path.ContainerName);
            // A missing container yields an empty dictionary rather than an error.
            if (!container.Exists())
            {
                return blobs;
            }

            // Either "a/b" or "a/b/" becomes "a/b/", so blobs of a sibling folder such as "a/bc"
            // do not match. A null prefix lists the container root.
            string prefix = string.IsNullOrEmpty(path.FolderName) ? null : path.FolderName.TrimEnd('/') + "/";
            BlobContinuationToken token = null;
            do
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // The listing is hierarchical (useFlatBlobListing is false), so blobs in
                // subfolders come back as directory items, which the OfType filter below drops.
                // Only blobs directly in the folder remain.
                var segment = container.ListBlobsSegmented(prefix, false, BlobListingDetails.None, null, token, null, null);
                foreach (var blob in segment.Results.OfType<CloudBlob>())
                {
                    // The absolute URI is unique per blob, so the indexer never throws on a
                    // repeated key.
                    blobs[blob.Uri.AbsoluteUri] = blob.Name;
                }

                // Each page is one service call; a null continuation token means the last page was
                // read.
                token = segment.ContinuationToken;
            }
            while (token != null);

            return blobs;
        }

        public void DeleteBlob(string containerName, string blobName)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // DeleteIfExists makes deleting a missing blob a no-op instead of an error.
            _client.Value.GetContainerReference(containerName).GetBlobReference(blobName).DeleteIfExists();
        }

        public Uri CopyBlob(string sourceContainerName, string sourceBlobName, string targetContainerName, string targetBlobName)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var source = _client.Value.GetContainerReference(sourceContainerName).GetPageBlobReference(sourceBlobName);
            var targetContainer = _client.Value.GetContainerReference(targetContainerName);
            // The target container is created before the copy starts, because the copy needs it to
            // exist.
            targetContainer.CreateIfNotExists();
            var target = targetContainer.GetPageBlobReference(targetBlobName);

            // StartCopy only starts the copy; the service performs it asynchronously, hence the
            // polling loop.
            target.StartCopy(source);
            while (true)
            {
                // The copy state is refreshed from the service on each pass.
                target.FetchAttributes();
                var state = target.CopyState;
                // A missing copy state counts as done, the same as Success.
                if (state == null || state.Status == CopyStatus.Success)
                {
                    return target.Uri;
                }
                // Any status other than Pending and Success (for example Failed or Aborted) ends
                // the copy with the service's description.
                if (state.Status != CopyStatus.Pending)
                {
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Copying the blob '{0}/{1}' to '{2}/{3}' ended with '{4}': {5}", sourceContainerName, sourceBlobName,
                        targetContainerName, targetBlobName, state.Status, state.StatusDescription));
                }
                // WaitOne returns false after 5 seconds and the loop polls again. It returns true
                // as soon as cancellation is requested; the pending copy is then aborted before
                // the OperationCanceledException is thrown.
                if (_cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    target.AbortCopy(state.CopyId);
                    _cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        private CloudBlobClient CreateClient()
        {
            // Any protocol other than "http" (compared case-insensitively), null included, selects
            // HTTPS.
            bool useHttps = !string.Equals(_credentials.Protocol, "http", StringComparison.OrdinalIgnoreCase);
            string endpointSuffix = string.IsNullOrWhiteSpace(_credentials.EndpointSuffix) ? DefaultEndpointSuffix : _credentials.EndpointSuffix;
            var account = new CloudStorageAccount(new StorageCredentials(_credentials.AccountName, _credentials.AccountKey), endpointSuffix, useHttps);
            return account.CreateCloudBlobClient();
        }
    }
}
