namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Rolls up the recovery points of a replicated agent as the source Core asks.
    /// </summary>
    public interface IRemoteRollupExecutor
    {
            Task StartRemoteRollup(Guid agentId, IEnumerable<RollupGranularityCell> granularityCells);

        void Cancel();
    }
}
