/*
 * Maps the generic cloud operations onto Amazon S3 calls: containers are buckets and paths become
 * object keys. Listings page through continuation tokens and end early when cancelled. The S3
 * client is built on first use from the credentials and application settings, and Dispose releases
 * it only if it was built. Seed job requests are checked, turned into a job type and a one-line
 * manifest, and handed to a new import/export client on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Amazon;
using Amazon.ImportExport;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Implementation.Settings;

namespace Replay.Common.Implementation.Cloud
{
    /// <summary>
    /// Amazon S3: containers are buckets in the region of the credentials (us-east-1 when none is given), at the region's
    /// endpoint in the cloud, or, when the application setting "AmazonS3ServiceUrl" names an address, at that address with
    /// the bucket as the first part of the path.
    /// </summary>
    public class AmazonCloudProvider : CloudProviderBase, IAmazonCloudProvider
    {
        /// <summary>
        /// When this setting is blank, the region's own endpoint is used and chunked uploads stay
        /// on.
        /// </summary>
        public const string ServiceUrlSettingName = "AmazonS3ServiceUrl";

        /// <summary>
        /// The folder in which the stand-in of Amazon's import/export service keeps the seed jobs.
        /// </summary>
        public const string ImportExportJobsFolderSettingName = "AmazonImportExportJobsFolder";

        /// <summary>
        /// Used whenever the credentials' region is null, empty or whitespace, both for the
        /// endpoint and for signing.
        /// </summary>
        private const string DefaultRegion = "us-east-1";

        private readonly AmazonCredentials _credentials;
        /// <summary>
        /// The client is only built when Client is first read. Constructing the provider therefore
        /// reads no setting and opens no connection.
        /// </summary>
        private readonly Lazy<IAmazonS3> _client;

        public AmazonCloudProvider(AmazonCredentials credentials, string containerName, bool isMounted, bool useRequestTimeout, CancellationToken cancellationToken)
            : base(containerName, isMounted, useRequestTimeout, cancellationToken)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            _credentials = credentials;
            _client = new Lazy<IAmazonS3>(CreateClient);
        }

        protected IAmazonS3 Client
        {
            get { return _client.Value; }
        }

        protected string Region
        {
            get { return string.IsNullOrWhiteSpace(_credentials.Region) ? DefaultRegion : _credentials.Region; }
        }

        /// <summary>
        /// Each bucket becomes a folder item whose name and path are both the bucket name, and
        /// whose date is the bucket's creation date. ToList makes the request run now rather than
        /// when the caller enumerates.
        /// </summary>
        public override IEnumerable<CloudItem> ListContainers()
        {
            // The SDK leaves a list it got no item of null.
            return (Client.ListBuckets().Buckets ?? new List<S3Bucket>())
                .Select(bucket => new CloudItem { Name = bucket.BucketName, Path = bucket.BucketName, IsFolder = true, LastModified = bucket.CreationDate })
                .ToList();
        }

        public override void DeleteContainer(string containerName)
        {
            // The lazy, paged listing is read in full first. Deleting objects therefore never runs
            // between the requests for its pages. The empty prefix takes every key in the bucket.
            foreach (var item in ListObjects(containerName, string.Empty).ToList())
            {
                DeleteObject(containerName, item.Path);
            }

            Client.DeleteBucket(new DeleteBucketRequest { BucketName = containerName });
        }

        public override void CopyFile(string sourceContainerName, string sourcePath, string targetContainerName, string targetPath)
        {
            // The copy runs on the service, so no bytes pass through this process.
            Client.CopyObject(new CopyObjectRequest
            {
                SourceBucket = sourceContainerName,
                SourceKey = ToObjectName(sourcePath),
                DestinationBucket = targetContainerName,
                DestinationKey = ToObjectName(targetPath)
            });
        }

        /// <summary>
        /// Listing the buckets proves the keys; a wrong key or an unreachable service throws.
        /// </summary>
        public override void VerifyConnect()
        {
            Client.ListBuckets();
        }

        public override AccountMetadata GetAccountMetadata()
        {
            // S3 reports no account details, so the metadata is left empty.
            return new AccountMetadata();
        }

        protected override IEnumerable<CloudItem> ListObjects(string containerName, string prefix)
        {
            // The iterator is lazy: no request is sent until the caller enumerates it.
            // Cancellation is checked before each page.
            var request = new ListObjectsV2Request { BucketName = containerName, Prefix = prefix };
            ListObjectsV2Response response;
            do
            {
                CancellationToken.ThrowIfCancellationRequested();
                response = Client.ListObjectsV2(request);
                foreach (var s3Object in response.S3Objects ?? new List<S3Object>())
                {
                    // Keys ending in a slash are folder markers, not files, so they are skipped. A
                    // missing size counts as 0.
                    if (!s3Object.Key.EndsWith("/", StringComparison.Ordinal))
                    {
                        yield return ToFileItem(s3Object.Key, s3Object.Size ?? 0, s3Object.LastModified);
                    }
                }

                // Each page's token asks for the next page. IsTruncated is nullable, so a null
                // value ends the loop just as false does.
                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated == true);
        }

        protected override void EnsureContainer(string containerName)
        {
            try
            {
                // Asking for the bucket's location only tests that the bucket exists. Any error
                // other than 404, such as access denied, is passed on to the caller.
                Client.GetBucketLocation(new GetBucketLocationRequest { BucketName = containerName });
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing bucket is created in the region the client was configured for.
                Client.PutBucket(new PutBucketRequest { BucketName = containerName, UseClientRegion = true });
            }
        }

        protected override void UploadObject(string containerName, string objectName, Stream content, CancellationToken cancellationToken)
        {
            // The async call is waited on, so this method blocks until the upload ends.
            // AutoCloseStream false leaves the content stream open, and the caller still owns it.
            Client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = containerName,
                Key = objectName,
                InputStream = content,
                AutoCloseStream = false,
                // Bodies go aws-chunked to Amazon's own endpoints only: s3rver, at the setting's address, keeps such a body as sent.
                UseChunkEncoding = Client.Config.ServiceURL == null
            }, cancellationToken).GetAwaiter().GetResult();
        }

        protected override Stream OpenObjectReader(string containerName, string objectName, CancellationToken cancellationToken)
        {
            var response = Client.GetObjectAsync(new GetObjectRequest { BucketName = containerName, Key = objectName }, cancellationToken).GetAwaiter().GetResult();
            // The caller must dispose the returned stream, which reads the object's body as it
            // arrives.
            return response.ResponseStream;
        }

        protected override void DeleteObject(string containerName, string objectName)
        {
            Client.DeleteObject(new DeleteObjectRequest { BucketName = containerName, Key = objectName });
        }

        protected override bool TryGetObjectSize(string containerName, string objectName, out long size)
        {
            // A metadata request reads the size without fetching the body. Only a 404 gives false
            // with a size of 0; any other error throws.
            try
            {
                size = Client.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = containerName, Key = objectName }).ContentLength;
                return true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                size = 0;
                return false;
            }
        }

        // The seed jobs (disks shipped to and from Amazon) go to Amazon's import/export service: the request is checked as the
        // Core checks it, then sent to the service as a job of its type whose manifest names the bucket.
        public void ValidateRequest(SeedJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A request that is neither an import nor an export, or an export without options,
            // yields a null bucket and fails here.
            if (string.IsNullOrWhiteSpace(BucketOf(request)))
            {
                throw new ArgumentException("A seed job request names the bucket of an import or of an export.", nameof(request));
            }
        }

        public void CreateJob(SeedJobRequest request)
        {
            ValidateRequest(request);
            // A new import/export client is made for every call, so the folder setting is read
            // again each time.
            CreateImportExportClient().CreateJob(ToJobType(request), ToManifest(request));
        }

        public void UpdateJob(string jobId, SeedJobRequest request)
        {
            ValidateRequest(request);
            CreateImportExportClient().UpdateJob(jobId, ToJobType(request), ToManifest(request));
        }

        public void CancelJob(string jobId)
        {
            // Cancelling takes only the job id, so nothing is validated first.
            CreateImportExportClient().CancelJob(jobId);
        }

        public IEnumerable<SeedJob> SeedJobList()
        {
            return CreateImportExportClient().ListJobs()
                .Select(job => new SeedJob { JobId = job.JobId, JobType = job.JobType.ToString(), Status = job.Status, CreationDate = job.CreationDate })
                .ToList();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _client.IsValueCreated)
            {
                _client.Value.Dispose();
            }

            base.Dispose(disposing);
        }

        private static JobType ToJobType(SeedJobRequest request)
        {
            // Every request that is not an import is sent as an export.
            return request is ImportJobRequest ? JobType.Import : JobType.Export;
        }

        private static string BucketOf(SeedJobRequest request)
        {
            var importJobRequest = request as ImportJobRequest;
            var exportJobRequest = request as ExportJobRequest;
            return importJobRequest != null ? importJobRequest.Bucket
                : exportJobRequest != null && exportJobRequest.Options != null ? exportJobRequest.Options.ExportBucket : null;
        }

        private static string ToManifest(SeedJobRequest request)
        {
            // For example, an import of bucket "b" gives "bucket: b", and an export to bucket "e"
            // gives "exportBucket: e".
            return (request is ImportJobRequest ? "bucket: " : "exportBucket: ") + BucketOf(request);
        }

        private AmazonImportExportClient CreateImportExportClient()
        {
            return new AmazonImportExportClient(_credentials.AccessKey, new ApplicationConfigService().GetValueFromAppSettings(ImportExportJobsFolderSettingName));
        }

        private IAmazonS3 CreateClient()
        {
            var config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(Region) };
            var serviceUrl = new ApplicationConfigService().GetValueFromAppSettings(ServiceUrlSettingName);
            if (!string.IsNullOrWhiteSpace(serviceUrl))
            {
                // A set address replaces the regional endpoint. Requests are still signed for the
                // credentials' region, because AuthenticationRegion is set and not left to be read
                // from the address.
                config.ServiceURL = serviceUrl;
                config.AuthenticationRegion = Region;
                config.ForcePathStyle = true;
            }

            if (UseRequestTimeout)
            {
                // Each request is limited to RequestTimeout, and a failed request is retried up to
                // three times.
                config.Timeout = RequestTimeout;
                config.MaxErrorRetry = 3;
            }

            return new AmazonS3Client(new BasicAWSCredentials(_credentials.AccessKey, _credentials.SecretKey), config);
        }
    }
}
