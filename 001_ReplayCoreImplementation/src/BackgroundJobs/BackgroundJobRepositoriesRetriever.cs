/*
 * Works out which repository ids a background job touches. The job overload gathers ids from the
 * job's own type (migration origin and target, a single repository job, or a server job's
 * repository list) and appends them after the ids the request overload yields. The request
 * overload reads ids from the request type, then maps each agent id to a repository through the
 * known agents, falling back to recovery point info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public sealed class BackgroundJobRepositoriesRetriever : IBackgroundJobRepositoriesRetriever
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;

        public BackgroundJobRepositoriesRetriever(IAgentsProvider agentsProvider, IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider)
        {
            _agentsProvider = agentsProvider;
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
        }

        /// <summary>
        /// Request-derived ids come first, then job-derived ids; no duplicates are removed, so a
        /// job whose request names the same repository yields that id twice.
        /// </summary>
        public IEnumerable<Guid> GetRepositoriesInvolvedIn(IBackgroundJob job)
        {
            var request = job.Request;

            var repositories = new List<Guid>();

            // These type checks are independent rather than else-if, so a job implementing several
            // of these interfaces contributes ids from each.
            if (job is Implementation.Repositories.Jobs.IAgentMigrationJob)
            {
                var migrationJob = (Implementation.Repositories.Jobs.IAgentMigrationJob)job;
                repositories.Add(migrationJob.OriginRepositoryId);
                repositories.Add(migrationJob.TargetRepositoryId);
            }

            if (job is IRepositoryJob)
            {
                var repositoryJob = (IRepositoryJob)job;
                repositories.Add(repositoryJob.RepositoryId);
            }

            if (job is IO3EServerJob)
            {
                IO3EServerJob o3eServerJob = (IO3EServerJob)job;
                IEnumerable<Guid> repositoriesIds = o3eServerJob.Repositories.Select(repo => repo.Id);
                repositories.AddRange(repositoriesIds);
            }

            return GetRepositoriesInvolvedIn(request).Concat(repositories);
        }

        /// <summary>
        /// Iterator method: nothing here, including the agent lookups below, runs until the result
        /// is enumerated, and each new enumeration repeats the lookups.
        /// </summary>
        public IEnumerable<Guid> GetRepositoriesInvolvedIn(BackgroundJobRequest request)
        {
            if (request is IRepositoryBackgroundJobRequest)
            {
                yield return ((IRepositoryBackgroundJobRequest)request).RepositoryId;
            }

            if (request is RestoreJobRequest)
                foreach (var repositoryId in ((RestoreJobRequest)request).AgentsRepositoriesForRestore.Select(a => a.RepositoryId))
                {
                    yield return repositoryId;
                }

            // A null agent id list is treated as empty, so such a request yields only the ids from
            // the checks above.
            IEnumerable<Guid> agentIds = request.AgentIds ?? Enumerable.Empty<Guid>();

            foreach (var agentId in agentIds)
            {
                // A known agent decides the answer alone: if its repository is null, nothing is
                // yielded and the continue skips the recovery point fallback.
                if (_agentsProvider.AllKnownAgents.ContainsKey(agentId))
                {
                    IRepository repo = _agentsProvider.AllKnownAgents[agentId].Repository;
                    if (repo != null)
                        yield return repo.Id;
                    continue;
                }

                // Runs once per agent that is not among the known agents; the first entry with a
                // matching agent id supplies the repository, and an agent found in neither source
                // yields nothing.
                var agentInfo = _agentsRecoveryPointsProvider.GetAgentsRecoveryPointsInfo(true, true)
                    .FirstOrDefault(x => x.AgentId == agentId);
                if (agentInfo != null)
                    yield return agentInfo.RepositorySummaryInfo.Id;
            }
        }
    }
}
