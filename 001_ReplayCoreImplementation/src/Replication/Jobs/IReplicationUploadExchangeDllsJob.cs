using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IReplicationUploadExchangeDllsJob : IChildReplicationJob
    {
        /// <summary>
        /// The request of the upload: the slave Core and the Exchange versions whose libraries go to it.
        /// </summary>
        new Replay.Core.Contracts.Replication.Jobs.ReplicationUploadExchangeDllsJobRequest Request { get; }
    }
}
