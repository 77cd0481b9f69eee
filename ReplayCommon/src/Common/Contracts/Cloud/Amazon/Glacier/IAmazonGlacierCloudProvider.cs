using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Contracts.Cloud.Amazon.Glacier
{
    public interface IAmazonGlacierCloudProvider : ICloudProvider
    {
        AmazonGlacierJobInfo GetGlacierJobInfo(string jobId, string containerName);

        /// <summary>
        /// The largest file that one upload to Glacier takes, in megabytes.
        /// </summary>
        long MaxFileSizeMB { get; }

        string StartAmazonGlacierRetrievalJob(string archiveId, AmazonGlacierTier tier, string containerName);
    }
}
