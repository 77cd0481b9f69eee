namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Rolls up the recovery points of a replicated agent as the source Core asks.
    /// </summary>
    public interface IRemoteRollupExecutor
    {
        /// <summary>
        /// The state of the remote rollup, reported to the source Core as a background job.
        /// </summary>
        BackgroundJobInfo Status { get; }

        Task StartRemoteRollup(Guid agentId, IEnumerable<RollupGranularityCell> granularityCells);

        void Cancel();
    }
}
