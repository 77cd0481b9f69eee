namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Repositories;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Selects the recovery points and volume images of an agent that a rollup works on.
    /// </summary>
    public class RollupHelper : IRollupHelper
    {
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IAgentsProvider _agentsProvider;

        public RollupHelper(IRecoveryPointsProvider recoveryPointsProvider, IAgentsProvider agentsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// Gets the images of the agent created within the bounds (both included).
        /// </summary>
        public IEnumerable<IVolumeImage> GetAllVolumeImages(Guid agentId, DateTime utcLowerBound, DateTime utcUpperBound)
        {
            return GetAllVolumeImages(agentId, x => x.UtcCreatedTimestamp >= utcLowerBound && x.UtcCreatedTimestamp <= utcUpperBound);
        }

        public IEnumerable<IVolumeImage> GetAllVolumeImages(Guid agentId, Func<IVolumeImage, bool> selector)
        {
            return _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .SelectMany(x => x.VolumeImages)
                .Where(selector)
                .ToList();
        }

        public IEnumerable<IRecoveryPoint> GetRecoveryPointsNewerThan(Guid agentId, DateTime thanDate)
        {
            return _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .Where(x => x.UtcCreateTimestamp > thanDate)
                .ToList();
        }

        /// <summary>
        /// Gets the recovery points of the agent within the bounds that are still on a seed drive (not yet imported).
        /// </summary>
        public IEnumerable<IRecoveryPoint> GetSeedDriveRecoveryPoints(Guid agentId, DateTime utcLowerBound, DateTime utcUpperBound)
        {
            return _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .Where(x => x.UtcCreateTimestamp >= utcLowerBound && x.UtcCreateTimestamp <= utcUpperBound)
                .Where(x => x.VolumeImages.Any(vi => vi.RepositoryInfo != null && vi.RepositoryInfo.RepositoryType == RepositoryType.SeedDrive))
                .ToList();
        }

        /// <summary>
        /// Gets the recovery points of the agent up to the bound that some target Core has not received yet: those
        /// newer than the oldest of the last recovery points replicated to each target.
        /// </summary>
        public IEnumerable<IRecoveryPoint> GetNotReplicatedRecoveryPoints(Guid agentId, DateTime utcUpperBound)
        {
            IAgent agent;
            if (!_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                return Enumerable.Empty<IRecoveryPoint>();
            }

            var replicationSettings = agent.Configuration.ReplicationSettings.Get();
            if (replicationSettings == null || replicationSettings.AgentRemoteSlaveCoreSettings == null || !replicationSettings.AgentRemoteSlaveCoreSettings.Any())
            {
                return Enumerable.Empty<IRecoveryPoint>();
            }

            var lastReplicated = replicationSettings.AgentRemoteSlaveCoreSettings.Min(x => x.LastReplicatedRecoveryPointTimestamp);

            return _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .Where(x => x.UtcCreateTimestamp > lastReplicated && x.UtcCreateTimestamp <= utcUpperBound)
                .ToList();
        }
    }
}
