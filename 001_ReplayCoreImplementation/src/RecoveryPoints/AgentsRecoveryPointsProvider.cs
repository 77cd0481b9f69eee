/*
 * Builds per-agent summaries from the recovery point catalog by querying each agent's recovery
 * points for counts, sizes, time range and repositories. The list methods differ only in which
 * agent ids from the volume images they keep, judged against the agents currently registered.
 * Other lookups find an agent's repository, its newest metadata and the newest points that passed
 * each application check. When the agent is no longer known, they fall back to catalog data.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// Tells what the recovery points in the catalog amount to for each agent they were taken of.
    /// </summary>
    public class AgentsRecoveryPointsProvider : IAgentsRecoveryPointsProvider
    {
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;

        public AgentsRecoveryPointsProvider(IRecoveryPointsProvider recoveryPointsProvider, IAgentsProvider agentsProvider, IRepositoriesProvider repositoriesProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
            _agentsProvider = agentsProvider;
            _repositoriesProvider = repositoriesProvider;
        }

        public AgentRecoveryPointsInfo GetAgentRecoveryPointsInfo(Guid agentId, bool includeReplicated = true)
        {
            // Sorted oldest first so that First and Last below give the time range; replicated
            // points are dropped only when includeReplicated is false.
            var recoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .Where(x => includeReplicated || !IsReplicated(x))
                .OrderBy(x => x.UtcCreateTimestamp)
                .ToList();

            var images = recoveryPoints.SelectMany(x => x.VolumeImages).ToList();
            // Sizes are summed over every image of every kept point; for an agent with no points
            // the count and bytes stay zero and both flags stay false.
            var info = new AgentRecoveryPointsInfo
            {
                AgentId = agentId,
                AgentDisplayName = GetAgentDisplayName(agentId, images),
                RecoveryPointCount = (uint)recoveryPoints.Count,
                ProtectedDataBytes = images.Aggregate(0UL, (sum, x) => sum + x.Size),
                IsEncryptedByRepository = images.Any(x => !string.IsNullOrEmpty(x.EncryptionKeyId)),
                IsEC2Instance = recoveryPoints.Any(x => x.IsFromEC2Instance)
            };

            if (recoveryPoints.Any())
            {
                info.OldestDateTimestamp = recoveryPoints.First().UtcCreateTimestamp;
                info.NewestDateTimestamp = recoveryPoints.Last().UtcCreateTimestamp;

                // The repository of the newest recovery point is the agent's; another one holding its older
                // recovery points (such as the target of their relocation) is the second.
                var repositories = images
                    .Where(x => x.RepositoryInfo != null)
                    .OrderByDescending(x => x.UtcCreatedTimestamp)
                    .Select(x => x.RepositoryInfo)
                    .GroupBy(x => x.Id)
                    .Select(x => x.First())
                    .ToList();
                // Images are ordered newest first and only the first image per repository id is
                // kept, in that order. Images in A at t3, B at t2 and A at t1 give A as primary
                // and B as secondary, and any third repository is not reported.
                info.RepositorySummaryInfo = repositories.FirstOrDefault();
                info.SecondaryRepositorySummaryInfo = repositories.Skip(1).FirstOrDefault();
            }

            return info;
        }

        public IEnumerable<AgentRecoveryPointsInfo> GetAgentsRecoveryPointsInfo(bool includeReplicated, bool includeRecoveryPointsOnly)
        {
            // Ids come from the catalog, so an agent without volume images is never listed; each
            // kept id costs one full recovery point query when ToList runs.
            var agentIds = _recoveryPointsProvider.VolumeImages.Select(x => x.AgentId).Distinct();
            if (!includeRecoveryPointsOnly)
            {
                // Keeps only agents registered on this Core, dropping those known only through
                // their recovery points.
                agentIds = agentIds.Where(x => _agentsProvider.AllAgents.ContainsKey(x));
            }

            return agentIds.Select(x => GetAgentRecoveryPointsInfo(x, includeReplicated)).ToList();
        }

        public IEnumerable<AgentRecoveryPointsInfo> GetRecoveryPointsOnlyAgentsRecoveryPointsInfo()
        {
            // Keeps ids that are not registered at all or are registered as recovery-points-only
            // agents, always counting replicated points.
            return _recoveryPointsProvider.VolumeImages
                .Select(x => x.AgentId)
                .Distinct()
                .Where(x => !_agentsProvider.AllAgents.ContainsKey(x) || _agentsProvider.RecoveryPointsOnlyAgents.ContainsKey(x))
                .Select(x => GetAgentRecoveryPointsInfo(x, true))
                .ToList();
        }

        public AgentRecoveryPointsDetails GetAgentRecoveryPointDetails(AgentRecoveryPointsInfo recoveryPointsInfo, bool includeApplicationChecks)
        {
            var details = new AgentRecoveryPointsDetails();
            // An empty details object, not null, is returned when there is no info or checks are
            // not requested.
            if (recoveryPointsInfo == null || !includeApplicationChecks)
            {
                return details;
            }

            var recoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(recoveryPointsInfo.AgentId, true, true).Values.ToList();

            details.LastExchangeChecksumCheck = Newest(recoveryPoints.Where(x => x.ExchangeChecksumChecked));
            // A mount check counts only for points that hold Exchange databases and carry the
            // MountVerify state flag.
            details.LastExchangeMountabilityCheck = Newest(recoveryPoints.Where(x => x.HasExchangeDatabases && x.State.HasFlag(RecoveryPointComponentStates.MountVerify)));
            details.LastSqlAttachabilityCheck = Newest(recoveryPoints.Where(x => x.State.HasFlag(RecoveryPointComponentStates.AttachabilityPerformed)));
            details.LastOracleIntegrityCheck = Newest(recoveryPoints.Where(x => x.OracleIntegrityChecked));
            return details;
        }

        public IRepository GetAgentRepository(Guid agentId)
        {
            IAgent agent;
            // The registered agent's own repository wins. Otherwise the repository of the newest
            // recovery point is used, and null comes back when there are no points or that
            // repository is gone.
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent) && agent.Repository != null)
            {
                return agent.Repository;
            }

            var newest = _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, true).Values
                .OrderByDescending(x => x.UtcCreateTimestamp)
                .FirstOrDefault();

            IRepository repository;
            return newest != null && _repositoriesProvider.AllRepositories.TryGetValue(newest.RepositoryId, out repository) ? repository : null;
        }

        public AgentMetadata GetLatestMetadataFromRecoveryPoints(Guid agentId, bool includeHidden)
        {
            // Hidden images are skipped unless includeHidden is set; null is returned when the
            // agent has no matching image.
            var newestImage = _recoveryPointsProvider
                .FindVolumeImages(x => x.AgentId == agentId && (includeHidden || !x.Header.IsHidden))
                .OrderByDescending(x => x.UtcCreatedTimestamp)
                .FirstOrDefault();

            return newestImage == null ? null : newestImage.Metadata;
        }

        private static DateTime? Newest(IEnumerable<IRecoveryPoint> recoveryPoints)
        {
            // Returns null for an empty sequence rather than a default DateTime.
            var newest = recoveryPoints.OrderByDescending(x => x.UtcCreateTimestamp).FirstOrDefault();
            return newest == null ? (DateTime?)null : newest.UtcCreateTimestamp;
        }

        private static bool IsReplicated(IRecoveryPoint recoveryPoint)
        {
            // A point counts as replicated when any one of its images lies in a replicated
            // repository.
            return recoveryPoint.VolumeImages.Any(x => x.RepositoryInfo != null && x.RepositoryInfo.RepositoryType == Common.Contracts.Repositories.RepositoryType.Replicated);
        }

        private string GetAgentDisplayName(Guid agentId, IEnumerable<IVolumeImage> images)
        {
            IAgent agent;
            // Name fallback order: the registered agent's name, then the name stored with the
            // first image that has an agent association, then the id as text.
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                return agent.DisplayName;
            }

            var image = images.FirstOrDefault(x => x.AgentAssociation != null);
            return image != null ? image.AgentAssociation.AgentDisplayName : agentId.ToString();
        }
    }
}
