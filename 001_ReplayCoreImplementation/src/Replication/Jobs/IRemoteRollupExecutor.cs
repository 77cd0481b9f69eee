using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Rolls up the recovery points of a replicated agent on this target Core when the source Core asks for it.
    /// </summary>
    public interface IRemoteRollupExecutor
    {
        BackgroundJobInfo Status { get; }

        Task StartRemoteRollup(Guid agentId, IEnumerable<RollupGranularityCell> granularityCells);

        void Cancel();
    }
}
