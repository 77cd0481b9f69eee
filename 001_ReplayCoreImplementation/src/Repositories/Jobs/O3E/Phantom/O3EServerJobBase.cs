/*
 * Shared base for parent jobs that act on one O3E server and then bring its repositories back.
 * Subclasses supply the server id, the repositories and a slot for the first failure, and build
 * mount and load-recovery-point children with the factory helpers here. Calls must run in order:
 * StartMaintainRepositoryJobs fills a shared id list with the repositories that mounted.
 * StartLoadRecoveryPointsJob then cancels the loads for the rest and drops ids whose load fails.
 * SetMaintenanceRepositoryFinished flags the ids that remain. Failures never stop a loop; only the
 * first is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    public abstract class O3EServerJobBase : ParentBackgroundJob, IO3EServerJob
    {
        public abstract Guid O3EServerId { get; }
        public abstract IEnumerable<IO3ERepository> Repositories { get; }

        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Holds only the first child failure; every assignment uses ??, so later failures are
        /// logged but not stored.
        /// </summary>
        protected abstract Exception FirstException { get; set; }

        protected O3EServerJobBase(BackgroundJobRequest request) : base(request)
        {
        }

        protected void SetMaintenanceRepositoryFinished(IEnumerable<Guid> repositoryIds)
        {
            // Example: with repositories A, B, C and ids [A], only A is flagged Maintained and
            // reported to the maintenance manager; ids that match no repository are ignored.
            foreach (IO3ERepository repository in Repositories.Where(repository => repositoryIds.Contains(repository.Id)))
            {
                ((IO3ERepositoryInternal)repository).Maintained = true;
                RepositoriesMaintenanceManager.SetMaintenanceRepositoryFinished(repository.Id);
            }
        }

        protected void StartMaintainRepositoryJobs(IList<Guid> repositoryIds)
        {
            // Mount children run one at a time in ChildJobs order, each started and waited on
            // before the next one begins.
            foreach (MountRepositoryJob mountRepositoryJob in ChildJobs.OfType<MountRepositoryJob>())
            {
                try
                {
                    mountRepositoryJob.StartJob();
                    mountRepositoryJob.Wait();
                    // The id is added only when Wait returns without an AggregateException, so the
                    // list ends up holding just the repositories that mounted.
                    repositoryIds.Add(mountRepositoryJob.Request.RepositoryId);
                }
                catch (AggregateException aggregateException)
                {
                    // Flatten unwraps nested AggregateExceptions; catching here lets the loop go
                    // on with the remaining mounts.
                    FirstException = FirstException ?? aggregateException.Flatten();
                    string errorMessage = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.MountO3ERepositoryFailed, mountRepositoryJob.Request.RepositoryId);
                    Logger.ErrorException(aggregateException, errorMessage);
                }
            }
        }

        protected void StartLoadRecoveryPointsJob(IList<Guid> repositoryIds)
        {
            // Load jobs are matched to mounted ids through their request's RepositoryId; ToArray
            // fixes this set, so removing ids from the list below does not change the loop.
            LoadRecoveryPointsJob[] loadRecoveryPointsJobs = ChildJobs.OfType<LoadRecoveryPointsJob>().Where(job => repositoryIds.Contains(job.Request.RepositoryId)).ToArray();

            // Loads for repositories that did not mount are cancelled rather than left pending;
            // for example, if B failed to mount, B's load job is cancelled here.
            IEnumerable<LoadRecoveryPointsJob> cancelableLoadRecoveryPointsJobs = ChildJobs.OfType<LoadRecoveryPointsJob>().Except(loadRecoveryPointsJobs);
            foreach (LoadRecoveryPointsJob job in cancelableLoadRecoveryPointsJobs)
            {
                job.Cancel();
            }

            foreach (LoadRecoveryPointsJob loadRecoveryPointsJob in loadRecoveryPointsJobs)
            {
                try
                {
                    loadRecoveryPointsJob.StartJob();
                    loadRecoveryPointsJob.Wait();
                }
                catch (AggregateException aggregateException)
                {
                    FirstException = FirstException ?? aggregateException.Flatten();
                    // Dropping the id keeps a repository whose recovery points did not load from
                    // being flagged as maintained; with [A, C] and C failing, only A remains.
                    repositoryIds.Remove(loadRecoveryPointsJob.Request.RepositoryId);
                    string logMessage = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.LoadRecoveryPointsFailed, loadRecoveryPointsJob.Request.RepositoryId);
                    Logger.ErrorException(aggregateException, logMessage);
                }
            }
        }

        protected IChildBackgroundJob CreateMountRepositoryJob(Guid repositoryId, string repositoryName)
        {
            // Mount requests are for existing repositories and do not refresh the recovery-point
            // cache; recovery points are loaded by the separate LoadRecoveryPointsJob built below.
            MountRepositoryJobRequest mountRepositoryRequest = new MountRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = repositoryId,
                RefreshRecoveryPointsCache = false,
                IsNewlyCreatedRepository = false,
                RepositoryName = repositoryName
            };

            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(mountRepositoryRequest);
        }

        protected IChildBackgroundJob CreateLoadRecoveryPointsJob(Guid repositoryId, string repositoryName)
        {
            LoadRecoveryPointsJobRequest loadRecoveryPointsRequest = new LoadRecoveryPointsJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = repositoryId,
                RepositoryName = repositoryName
            };

            return (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(loadRecoveryPointsRequest);
        }
    }
}
