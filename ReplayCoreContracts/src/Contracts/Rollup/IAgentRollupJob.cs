namespace Replay.Core.Contracts.Rollup
{
    using System;

    public interface IAgentRollupJob
    {
    }
}
