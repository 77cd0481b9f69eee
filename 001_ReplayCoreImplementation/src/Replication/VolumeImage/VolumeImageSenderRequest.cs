using System;
using System.Threading;

using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// One volume image to send in an open replication session, with the client and limits to use.
    /// </summary>
    public class VolumeImageSenderRequest
    {
        public Guid JobId { get; set; }

        public Guid SessionId { get; set; }

        public ulong MaxTransferSpeed { get; set; }

        public int NumberParallelPipelines { get; set; }

        public IRemoteReplicatedSlaveAgent RemoteReplicatedSlaveAgent { get; set; }

        public ICoreReplicationClient CoreReplicationClient { get; set; }

        public IVolumeImage VolumeImage { get; set; }

        /// <summary>
        /// The kind of repository that receives the image on the target Core.
        /// </summary>
        public RepositoryType RemoteRepositoryType { get; set; }

        public CancellationToken CancellationToken { get; set; }
    }
}
