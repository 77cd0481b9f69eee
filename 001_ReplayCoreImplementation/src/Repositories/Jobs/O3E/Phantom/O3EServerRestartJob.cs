/*
 * Parent job that restarts an O3E server and restores its repositories in a fixed order.
 * Initialization selects the repositories whose configuration points to the requested server and
 * builds the children: one stop-activity job, one restart-action job, then a mount job and a
 * load-recovery-points job per repository. DoJob runs these in sequence, then flags maintenance
 * finished for repositories that passed both mount and load. Finally it rethrows the first child
 * failure, if there was one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    [BackgroundJobStaticInfo(BackgroundJobType.O3EServerRestart, IsCancelable = false,
        JobProgressUnitName = "percent", JobKind = BackgroundJobKind.Work)]
    public class O3EServerRestartJob : O3EServerJobBase, IO3EServerRestartJob
    {
        /// <summary>
        /// Deferred LINQ query, not a snapshot: each enumeration filters the provider's current
        /// repositories by server id again.
        /// </summary>
        private IEnumerable<IO3ERepository> _repositories;
        private Exception _firstException;

        public O3EServerRestartJob(O3EServerRestartJobRequest request) : base(request)
        {
        }

        public O3EServerRestartJobRequest Request => (O3EServerRestartJobRequest) base.Request;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        public override Guid O3EServerId => Request.ServerConfiguration.ServerId;

        public override IEnumerable<IO3ERepository> Repositories => _repositories;

        protected override Exception FirstException
        {
            get { return _firstException; }
            set { _firstException = value; }
        }

        protected override Action JobActionInternal => DoJob;

        public override void Cancel()
        {
            // Child jobs are cancelled explicitly before the base cancellation runs.
            CancelChildJobsManually();
            base.Cancel();
        }

        protected override void InitializeJobInternal()
        {
            // Must be assigned before CreateChildJobs, which enumerates it to create the
            // per-repository children.
            _repositories = RepositoriesProvider.O3EPhantomRepositories.Values.Where(repository => repository.Configuration.ServerId == Request.ServerConfiguration.ServerId);
            CreateChildJobs();

            Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.RestartO3EServer, Request.ServerConfiguration.HostName);
        }

        private void DoJob()
        {
            Phase = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.CancelAllActiveO3EServerJobs, Request.ServerConfiguration.HostName);

            // First finds the single stop job added in CreateChildJobs; Wait blocks, so the
            // restart does not begin until activity has stopped and the repositories are
            // unmounted.
            IChildBackgroundJob stopO3EActivitiesJob = ChildJobs.First(job => job is O3EServerStopActivityJob);
            
            stopO3EActivitiesJob.StartJob();
            stopO3EActivitiesJob.Wait();

            Phase = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.RestartO3EServer, Request.ServerConfiguration.HostName);

            // The restart runs only after the stop job returns, and remounting waits in turn for
            // this restart to finish.
            IChildBackgroundJob restartJob = ChildJobs.First(job => job is O3EServerRestartActionJob);
            
            restartJob.StartJob();
            restartJob.Wait();

            // Shared list that the mount step fills and the load step trims; the ids left at the
            // end are the ones flagged as maintained.
            List<Guid> repositoryIdsToMaintain = new List<Guid>();

            Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3ERepositoryMounting);
            StartMaintainRepositoryJobs(repositoryIdsToMaintain);

            Phase = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.LoadingRecoveryPointsForO3ERepository);
            StartLoadRecoveryPointsJob(repositoryIdsToMaintain);

            SetMaintenanceRepositoryFinished(repositoryIdsToMaintain);

            // Reached only after every repository has been handled, so one failed mount or load
            // does not stop the others; only the first failure is thrown.
            if (_firstException != null)
                throw _firstException;
        }

        private void CreateChildJobs()
        {
            IChildBackgroundJob stopO3EActivitiesJob = CreateStopO3EActivitiesJob();
            AddChildJob(stopO3EActivitiesJob);

            IChildBackgroundJob restartO3EServerActionJob = CreateRestartO3EServerActionJob();
            AddChildJob(restartO3EServerActionJob);

            // Mount and load jobs are added in pairs for each repository; the base class later
            // finds them by type and request id, not by position.
            foreach (IO3ERepository repository in _repositories)
            {
                IChildBackgroundJob mountRepositoryJob = CreateMountRepositoryJob(repository.Id, repository.Name);
                AddChildJob(mountRepositoryJob);

                IChildBackgroundJob loadRecoveryPointsJob = CreateLoadRecoveryPointsJob(repository.Id, repository.Name);
                AddChildJob(loadRecoveryPointsJob);
            }
        }

        private IChildBackgroundJob CreateStopO3EActivitiesJob()
        {
            // RepositoriesShouldBeUnmounted is true, so the stop job unmounts each hosted
            // repository before the restart, and the mount jobs remount them afterwards.
            O3EServerStopActivityJobRequest stopO3EActivitiesRequest = new O3EServerStopActivityJobRequest
            {
                ParentBackgroundJob = this,
                RepositoriesShouldBeUnmounted = true,
                O3EServerId = Request.ServerConfiguration.ServerId,
                O3EServerHost = Request.ServerConfiguration.HostName            
            };
  
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(stopO3EActivitiesRequest);
        }

        private IChildBackgroundJob CreateRestartO3EServerActionJob()
        {
            // The restart action gets the whole server configuration and reads ServerId and
            // HostName from it.
            O3EServerRestartActionJobRequest startO3EServerActionRequest = new O3EServerRestartActionJobRequest
            {
                ParentBackgroundJob = this,
                ServerConfiguration = Request.ServerConfiguration                
            };

            return (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(startO3EServerActionRequest);
        }
    }
}
