/*
 * Runs as a cancelable child background job that loads recovery points from one repository and
 * then rebuilds the recovery-points-only agents tied to it. The job action looks up the repository
 * by the request's id and loads its recovery points through a loader from the factory, mapping
 * loader callbacks onto a 0 to 100 progress scale. It then removes matching agents and recreates
 * them. The resolved repository is kept in a field so the helper methods can filter by its id, so
 * they must run only after the lookup succeeds. Backup repositories also get a backup group named
 * after the repository.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Extensions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.LoadRecoveryPoints, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class LoadRecoveryPointsJob : ChildBackgroundJob, ILoadRecoveryPointsJob
    {
        //--Fields
        //----Resolved
        IRepository _repository;

        public LoadRecoveryPointsJob(LoadRecoveryPointsJobRequest request)
            : base(request)
        {
        }

        public new LoadRecoveryPointsJobRequest Request => (LoadRecoveryPointsJobRequest)base.Request;

        [ExternalDependency]
        public IRecoveryPointsLoaderFactory RecoveryPointsLoaderFactory { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IAgentsService AgentsService { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsGroupsService AgentsGroupsService { get; set; }
        
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        protected override Action JobActionInternal
        {
            get
            {
                return () =>
                       {
                           //--Check that the repository exists
                           if (!RepositoriesProvider.AllRepositories.TryGetValue(Request.RepositoryId, out _repository))
                           {
                               throw new InvalidOperationException(
                                   RepositoriesLocalization.Culture.Format(
                                       RepositoriesLocalization.RepositoryIdHasNotBeenFound, Request.RepositoryId));
                           }

                           //--Load the recovery points using the proper factory
                           using (var recoveryPointsLoader = RecoveryPointsLoaderFactory.Create(_repository))
                           {
                               recoveryPointsLoader.LoadRecoveryPoints(CancellationToken, OnProgress);
                               // Progress is set to 100 explicitly because OnProgress rounds down,
                               // so the last callback can leave it short of 100.
                               Progress = 100;
                           }
                           
                           // Runs only after the loader has been disposed, so agent rebuilding
                           // never overlaps the load.
                           CreateRecoveryPointsOnlyAgents();


                           if (_repository.RepositoryType == Common.Contracts.Repositories.RepositoryType.Backup)
                           {
                               // The repository id doubles as the group id, so the backup group
                               // shares the repository's identity.
                               CreateBackupGroup(_repository.Name, _repository.Id);
                           }
                       };
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = RepositoriesLocalization.Culture.Format(
                RepositoriesLocalization.LoadingRecoveryPointsFromRepository,
                Request.RepositoryName);
            // A total of 100 matches the percent progress unit declared on the class.
            TotalWork = 100;
        }

        void OnProgress(ulong fileVersionsLoadedSoFar, ulong totalFileVersionsToLoad)
        {
            // The loaded fraction is scaled to percent and floored, so 37 of 200 versions gives
            // 0.185 * 100 = 18.5, reported as 18.
            Progress = (ulong)Math.Floor(((double)fileVersionsLoadedSoFar / (double)totalFileVersionsToLoad) * 100);
        }

        void CreateRecoveryPointsOnlyAgents()
        {
            // Keeps agents whose primary or secondary repository is this one, and skips null
            // summaries instead of dereferencing them.
            List<AgentRecoveryPointsInfo> agents = AgentsRecoveryPointsProvider.GetRecoveryPointsOnlyAgentsRecoveryPointsInfo()
                              .Where(info => (info.RepositorySummaryInfo != null && info.RepositorySummaryInfo.Id == _repository.Id) ||
                              (info.SecondaryRepositorySummaryInfo != null && info.SecondaryRepositorySummaryInfo.Id == _repository.Id)).ToList();
            // Existing agents are cleared before creation, so each matching agent is recreated
            // from fresh info rather than added twice.
            RemoveObsoleteRecoveryPointsOnlyAgents(agents);

            foreach (AgentRecoveryPointsInfo info in agents)
            {
                var request = new AddRecoveryPointsAgentRequest { AgentRecoveryPointsInfo = info };
                AgentsService.CreateAgent(request);
            }
        }

        void CreateBackupGroup(string groupName, Guid groupId)
        {
            AgentsGroupsService.AddBackupGroup(groupId, groupName);
        }

        void RemoveObsoleteRecoveryPointsOnlyAgents(IEnumerable<AgentRecoveryPointsInfo> agents)
        {
            // An agent is selected when either of its repository ids matches this repository, or
            // when its id appears in the new list even if it points elsewhere.
            IEnumerable<IRecoveryPointsOnlyAgent> agentsToRemove = AgentsService.AgentsProvider.RecoveryPointsOnlyAgents.Values.Where(
                agent => (agent.GetInfo().RepositoryId == _repository.Id || agent.GetInfo().SecondaryRepositoryId == _repository.Id) ||
                agents.Any(x => agent.Id == x.AgentId));

            foreach (var agent in agentsToRemove)
            {
                var configuration = agent.Configuration;
                // An agent without a configuration has no protection settings to delete but is
                // still removed below.
                if (configuration != null)
                {
                    agent.Configuration.ProtectionSettings.Delete();
                }

                AgentsService.AgentsProvider.Remove(agent);
            }
        }
    }
} 
