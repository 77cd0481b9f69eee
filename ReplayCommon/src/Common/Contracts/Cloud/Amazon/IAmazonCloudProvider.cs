/*
 * Amazon cloud provider that manages seeding jobs: a request can be validated, then used to create
 * a job or to update one by id, and jobs can be listed or cancelled by id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;

namespace Replay.Common.Contracts.Cloud.Amazon
{
    public interface IAmazonCloudProvider : ICloudProvider
    {
        void ValidateRequest(SeedJobRequest request);

        void CreateJob(SeedJobRequest request);

        void UpdateJob(string jobId, SeedJobRequest request);

        void CancelJob(string jobId);

        IEnumerable<SeedJob> SeedJobList();
    }
}
