using System;

using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Picks the synchronizer for a replication mode: file replication compares whole images by
    /// hash (coordination); every other mode transfers, deletes and updates images by id.
    /// </summary>
    public class ReplicationSynchronizerFactory : IReplicationSynchronizerFactory
    {
        private readonly ISeedDriveService _seedDriveService;

        public ReplicationSynchronizerFactory(ISeedDriveService seedDriveService)
        {
            _seedDriveService = seedDriveService;
        }

        public IReplicationSynchronizer Create(ReplicationMode replicationMode)
        {
            if (replicationMode.HasFlag(ReplicationMode.FileReplication))
            {
                return new CoordinationReplicationSynchronizer(_seedDriveService);
            }

            return new ReplicationSynchronizer(_seedDriveService);
        }
    }
}
