/*
 * Declares the contract that produces a replication synchronization plan for one agent and one
 * slave core. The plan is built by weighing the master's volume images against summary info for
 * the slave's replicated volume images.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;

#endregion

namespace Replay.Core.Implementation.Replication
{
    public interface IReplicationSynchronizer
    {
        /// <summary>
        /// Both image sets and the forced ids arrive as IEnumerable sequences. The token lets the
        /// caller cancel a long plan build, and forceFixOrphans is a separate flag passed alongside
        /// the forced ids.
        /// </summary>
        ReplicationSynchronizationPlan BuildSynchronizationPlan(Guid agentId,
                                                                       Guid slaveCoreId,
                                                                       IEnumerable<IVolumeImage> masterVolumeImages,
                                                                       IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
                                                                       IEnumerable<string> forcedVolumeImageIds,
                                                                       bool forceFixOrphans,
                                                                       CancellationToken cancellationToken);
    }
}
