using System;
using System.Net;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Replay.Common.Contracts.Cloud.Amazon.Glacier;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud
{
    /// <summary>
    /// Amazon S3 objects kept in the Glacier storage class: an archive (the object's name) is read only after a
    /// retrieval job has restored a copy of it for a number of days; the job is known by the archive it restores.
    /// </summary>
    public class AmazonGlacierCloudProvider : AmazonCloudProvider, IAmazonGlacierCloudProvider
    {
        /// <summary>
        /// How long a retrieved copy stays readable.
        /// </summary>
        private const int RestoredCopyDays = 7;

        public AmazonGlacierCloudProvider(AmazonCredentials credentials, string containerName, bool useRequestTimeout, CancellationToken cancellationToken)
            : base(credentials, containerName, false, useRequestTimeout, cancellationToken)
        {
        }

        /// <summary>
        /// One upload to Glacier takes at most 4 GB.
        /// </summary>
        public long MaxFileSizeMB => 4096;

        public override bool IsArchiveAvailable()
        {
            return true;
        }

        public string StartAmazonGlacierRetrievalJob(string archiveId, AmazonGlacierTier tier, string containerName)
        {
            if (string.IsNullOrEmpty(archiveId))
            {
                throw new ArgumentNullException(nameof(archiveId));
            }

            Client.RestoreObject(new RestoreObjectRequest
            {
                BucketName = containerName ?? ContainerName,
                Key = ToObjectName(archiveId),
                Days = RestoredCopyDays,
                Tier = ToGlacierTier(tier)
            });

            return ToObjectName(archiveId);
        }

        /// <summary>
        /// The state of the retrieval of the archive named by the job id: running while the restore is in
        /// progress, completed once a copy is readable (until it expires).
        /// </summary>
        public AmazonGlacierJobInfo GetGlacierJobInfo(string jobId, string containerName)
        {
            GetObjectMetadataResponse metadata;
            try
            {
                metadata = Client.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = containerName ?? ContainerName, Key = ToObjectName(jobId) });
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            bool restoreInProgress = metadata.RestoreInProgress == true;
            bool restored = !restoreInProgress && metadata.RestoreExpiration.HasValue;
            return new AmazonGlacierJobInfo
            {
                JobId = jobId,
                ArchiveId = ToObjectName(jobId),
                Completed = restored,
                StatusCode = restored ? "Succeeded" : restoreInProgress ? "InProgress" : "NotStarted",
                StatusMessage = restored
                    ? "The archive can be read until " + metadata.RestoreExpiration.Value.ToString("u", System.Globalization.CultureInfo.InvariantCulture) + "."
                    : restoreInProgress ? "The archive is being retrieved." : "No retrieval of the archive was started.",
                CreationDate = metadata.LastModified ?? DateTime.MinValue,
                CompletionDate = null
            };
        }

        private static GlacierJobTier ToGlacierTier(AmazonGlacierTier tier)
        {
            switch (tier)
            {
                case AmazonGlacierTier.Expedited:
                    return GlacierJobTier.Expedited;
                case AmazonGlacierTier.Bulk:
                    return GlacierJobTier.Bulk;
                default:
                    return GlacierJobTier.Standard;
            }
        }
    }
}
