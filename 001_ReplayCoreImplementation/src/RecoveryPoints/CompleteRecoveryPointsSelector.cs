/*
 * Picks, for each protection group of an agent, the newest recovery point that holds every volume
 * of that group. The attachability and Oracle integrity filters are built on it. A protected agent
 * passes such a filter if one of its complete recovery points has SQL Server or Oracle databases,
 * or if its cached metadata reports that server installed. For attachability, a cluster agent also
 * passes when one of its node agents does. Every check queries recovery points again, so the cost
 * grows with the number of agents and groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.RecoveryPoints;

// ReSharper disable CheckNamespace
namespace Replay.Core.Implementation.RecoveryPoints
{
    public class CompleteRecoveryPointsSelector : ICompleteRecoveryPointsSelector
    {
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly Contracts.Agents.IAgentsProvider _agentsProvider;

        public CompleteRecoveryPointsSelector(
            IRecoveryPointsProvider recoveryPointsProvider,
            Contracts.Agents.IAgentsProvider agentsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// The key for each group is its volume GuidNames joined with ';'. For example, a group
        /// with volumes whose GuidNames are "A" and "B" gets the key "A;B". A group for which no
        /// recovery point contains all its volumes is left out, so the dictionary can hold fewer
        /// entries than there are groups.
        /// </summary>
        public IDictionary<string, IRecoveryPoint> GetCompleteRecoveryPointsByProtectionGroups(Guid agentId)
        {
            Dictionary<string, IRecoveryPoint> result = new Dictionary<string, IRecoveryPoint>();


            var agentProtectionConfiguration = _agentsProvider.AllKnownAgents[agentId].Configuration.OfProtection.Get();
            // With no protection configuration the agent cannot be evaluated, so this throws
            // rather than return an empty result. A configuration without groups returns the empty
            // result just below.
            if (agentProtectionConfiguration == null)
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.NoProtectionConfigurationForAgent);
            }

            AgentProtectionGroupConfigurationCollection agentProtectionGroupConfiguration = agentProtectionConfiguration.ProtectionGroups;

            if (agentProtectionGroupConfiguration == null)
            {
                return result;
            }

            foreach (var protectionGroup in agentProtectionGroupConfiguration)
            {
                // A recovery point qualifies when its volume image names cover every volume of the
                // group; extra volumes are allowed. Among the qualifying points, the one with the
                // latest UtcCreateTimestamp wins.
                var temp = _recoveryPointsProvider.QueryRecoveryPoints(agentId, false, false).Values
                    .Where(rp => protectionGroup.VolumeNames.All(x => rp.VolumeImages.Select(vi => vi.VolumeName).Contains(x)))
                    .OrderByDescending(x => x.UtcCreateTimestamp).FirstOrDefault();

                if (temp == null)
                {
                    continue;
                }

                // Dictionary.Add throws on a repeated key, so two groups with the same ordered
                // volume list cannot both be added.
                result.Add(string.Join(";", protectionGroup.VolumeNames.Select(x => x.GuidName)), temp);
            }

            return result;
        }

        /// <summary>
        /// The returned sequence is lazy LINQ: the agent filtering and the recovery point queries
        /// run on each enumeration, not here. A null additionalCondition accepts every agent.
        /// </summary>
        public IEnumerable<IProtectedAgent> GetAgentsSuitableForAttachability(Func<IAgent, bool> additionalCondition = null)
        {
            IEnumerable<IProtectedAgent> allKnownAgents = _agentsProvider.ProtectedAgents.Values;
            Func<IAgent, bool> condition = additionalCondition ?? (_ => true);

            IEnumerable < IProtectedAgent> filteredProtectedAgents = allKnownAgents
                .Where(condition)
                .Where(
                    agent =>
                            HasRecoveryPointForAttachability(agent) ||
                            HasSqlInstance(agent) ||
                            IsClusterWithNodesSuitableForAttachability(agent))
                .Cast<IProtectedAgent>();

            return filteredProtectedAgents;
        }

        public IEnumerable<IProtectedAgent> GetAgentsSuitableForOracleIntegrityCheck(Func<IAgent, bool> additionalCondition = null)
        {
            IEnumerable<IProtectedAgent> allKnownAgents = _agentsProvider.ProtectedAgents.Values;
            Func<IAgent, bool> condition = additionalCondition ?? (_ => true);

            IEnumerable<IProtectedAgent> filteredProtectedAgents = allKnownAgents
                .Where(condition)
                .Where(agent => HasRecoveryPointForOracleIntegrityCheck(agent) || HasOracleInstance(agent))
                .Cast<IProtectedAgent>();

            return filteredProtectedAgents;
        }

        public bool HasRecoveryPointForOracleIntegrityCheck(IAgent agent)
        {
            return GetCompleteRecoveryPointsByProtectionGroups(agent.Id)
                .Any(x => x.Value.VolumeImages.Any(vi => vi.GetSummaryInfo().VolumeImageComponents.HasOracleDatabases));
        }

        public bool HasRecoveryPointForAttachability(IAgent agent)
        {
            return GetCompleteRecoveryPointsByProtectionGroups(agent.Id)
                .Any(x => x.Value.VolumeImages.Any(vi => vi.GetSummaryInfo().VolumeImageComponents.HasSqlServerDatabases));
        }

        /// <summary>
        /// A missing cached metadata counts as not installed.
        /// </summary>
        private static bool HasSqlInstance(IAgent agent)
        {
            AgentMetadata metadata = agent.GetCachedMetadata();
            if (metadata != null && metadata.IsSqlServerInstalled)
            {
                return true;
            }

            return false;
        }

        private static bool HasOracleInstance(IAgent agent)
        {
            AgentMetadata metadata = agent.GetCachedMetadata();
            if (metadata != null && metadata.IsOracleServerInstalled)
            {
                return true;
            }

            return false;
        }

        private bool IsClusterWithNodesSuitableForAttachability(IAgent agent)
        {
            IClusterAgent clusterAgent = agent as IClusterAgent;
            // Each node is checked only against its own recovery points and metadata, without
            // recursing into clusters, and a non-cluster agent yields false.
            return clusterAgent != null && clusterAgent.ClusterNodeAgents.Any(n => HasRecoveryPointForAttachability(n) || HasSqlInstance(n));
        }
    }
}
