using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Contracts.Cloud.Amazon.Glacier
{
    public interface IAmazonGlacierCloudProvider : ICloudProvider
    {
        AmazonGlacierJobInfo GetGlacierJobInfo(string jobId, string containerName);

        string StartAmazonGlacierRetrievalJob(string archiveId, AmazonGlacierTier tier, string containerName);
    }
}
