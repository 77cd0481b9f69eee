/*
 * Deletes every recovery point of the single agent in the request, with progress reported in
 * percent. DoDeleteJob looks up the agent's recovery point info, refuses to run when the agent's
 * known repository is not online, then holds a delete lock and waits for each deletion to finish.
 * When the request lists repositories, each one is locked and deleted in turn; otherwise one lock
 * covers all of the agent's volume images. The used volume image ids are registered for the whole
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteAllRecoveryPointsJob, IsCancelable = true, JobProgressUnitName = "percent")]
    public class DeleteAllRecoveryPointsJob : DeleteRecoveryPointsJobBase
    {
        public DeleteAllRecoveryPointsJob(DeleteAllRecoveryPointsJobRequest request)
            : base(request)
        {
        }

        public override IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                // SingleOrDefault yields an empty Guid when no agent id is given and throws when
                // there are several. ToArray fixes the ids at the moment the property is read.
                return RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.SingleOrDefault())
                                             .Values
                                             .SelectMany(x => x.VolumeImages)
                                             .Select(vi => vi.Id)
                                             .ToArray();
            }
        }

        protected override void DoDeleteJob()
        {
            using (RegisterUsedVolumeImageIds())
            {
                // Percent units: TotalWork is fixed at 100 to match the attribute's progress unit
                // name.
                TotalWork = 100;

                AgentRecoveryPointsInfo agentRecoveryPointsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(Request.AgentIds.SingleOrDefault());
                if (agentRecoveryPointsInfo == null)
                {
                    throw new InvalidOperationException(RecoveryPointsLocalization.SpecifiedAgentIdDoesNot);
                }

                CheckRepositoryAvailability(agentRecoveryPointsInfo);
                Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.DeletingAllRecoveryPointsFor, agentRecoveryPointsInfo.AgentDisplayName);
                Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;
                // The cast gives null when the request is some other type, which sends the job to
                // the single lock for the whole agent.
                var deleteAllRequest = Request as DeleteAllRecoveryPointsJobRequest;
                if (deleteAllRequest?.Repositories != null && deleteAllRequest.Repositories.Any())
                {
                    // Repositories are handled one after another; Count is overwritten for each,
                    // so after the loop it holds the last repository's count.
                    foreach (Guid repoId in deleteAllRequest.Repositories)
                    {
                        using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(Request.AgentIds.SingleOrDefault(), repoId))
                        {
                           Count = volumeImageDeleter.Count;
                            // Wait blocks until this repository's deletion ends, so two repository
                            // locks are never held together here.
                            volumeImageDeleter.StartDelete(CancellationToken, ProgressCallbackHandlerDelete).Wait();
                        }
                    }
                }
                else
                {
                    using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(Request.AgentIds.SingleOrDefault()))
                    {
                        Count = volumeImageDeleter.Count;
                        volumeImageDeleter.StartDelete(CancellationToken, ProgressCallbackHandlerDelete).Wait();
                    }
                }
            }
        }

        void CheckRepositoryAvailability(AgentRecoveryPointsInfo agentRecoveryPointsInfo)
        {
            var repository = GetRepository(agentRecoveryPointsInfo);
            // A repository that cannot be found passes this check; only a known repository whose
            // status is not Online stops the job.
            if (repository != null && repository.Status != RepositoryStatus.Online)
            {
                throw new InvalidOperationException(SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.AgentRepositoryUnreachable, repository.Name));
            }
        }

        IRepository GetRepository(AgentRecoveryPointsInfo agentRecoveryPointsInfo)
        {
            IRepository repository = null;
            // Null results when the info has no repository summary or its id is not among
            // AllRepositories.
            if (agentRecoveryPointsInfo.RepositorySummaryInfo != null && RepositoriesProvider.AllRepositories.ContainsKey(agentRecoveryPointsInfo.RepositorySummaryInfo.Id))
            {
                repository = RepositoriesProvider.AllRepositories[agentRecoveryPointsInfo.RepositorySummaryInfo.Id];
            }

            return repository;
        }
    }
}
