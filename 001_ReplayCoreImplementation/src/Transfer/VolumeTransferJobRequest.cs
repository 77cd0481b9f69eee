using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// The request of the child job that copies the changed blocks of one volume of a snapshot
    /// into the repository.
    /// </summary>
    public class VolumeTransferJobRequest : ChildBackgroundJobRequest
    {
        public TransferParameters TransferParameters { get; set; }

        public VolumeName VolumeName { get; set; }

        public VolumeSnapshotInfo VolumeSnapshotInfo { get; set; }

        public Guid SnapshotSetId { get; set; }

        public bool IsBaseImage { get; set; }

        public AgentMetadata AgentMetadata { get; set; }

        public CancellationToken CancellationToken { get; set; }
    }
}
