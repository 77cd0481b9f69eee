namespace Replay.Core.Contracts.Rollup
{
    using System;
    using Replay.Core.Contracts.Agents;

    /// <summary>
    /// Enforces the retention policy: the nightly rollup and the rollup forced for one machine.
    /// </summary>
    public interface IRollupService
    {
        RollupServiceConfiguration ReadConfiguration();

        void WriteConfiguration(RollupServiceConfiguration configuration);

        /// <summary>
        /// Starts a rollup of the agent and returns the id of its job.
        /// </summary>
        Guid ForceRollup(IAgent agent);

        GranularityIntervalsCollection GetGranularityIntervals(GetGranularityIntervalsRequest getGranularityIntervalsRequest);

        uint GetNumberOfSimultaneousRollups();

        void ValidateRetentionPolicy(Guid agentId, RetentionPolicy config);
    }
}
