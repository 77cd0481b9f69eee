/*
 * A child background job whose background job request can be replaced after the job is created,
 * through UpdateJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IRemoteReplicationDeleteVolumeImagesJob : IChildBackgroundJob
    {
        void UpdateJobRequest(BackgroundJobRequest request);
    }
}
