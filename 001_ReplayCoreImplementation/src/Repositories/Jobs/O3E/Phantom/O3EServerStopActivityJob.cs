/*
 * Child job that quiets one O3E server. For each repository the server hosts, it cancels the
 * repository's active jobs and, when the request asks for it, unmounts the repository. After all
 * repositories are handled it closes the server session. The server is looked up in the provider
 * by the request's O3EServerId each time it is used.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.O3E.Phantom;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    [BackgroundJobStaticInfo(BackgroundJobType.StopO3EServerActivities, IsCancelable = false, JobKind = BackgroundJobKind.Work, JobProgressUnitName = "percent")]
    public class O3EServerStopActivityJob : ChildBackgroundJob
    {
        private IJobPredicate _excludedJobPredicate;

        public O3EServerStopActivityJob(O3EServerStopActivityJobRequest request) : base(request)
        {
        }

        public O3EServerStopActivityJobRequest Request => (O3EServerStopActivityJobRequest) base.Request;

        [ExternalDependency]
        public IRepositoryJobHelper RepositoryJobHelper { get; set; }

        [ExternalDependency]
        public IO3EServerProvider O3EServers { get; set; }

        protected override Action JobActionInternal => DoJob;

        protected override void InitializeJobInternal()
        {
            // Matches only the parent job; it is passed to the cancellation helper as the
            // excluded-job predicate, so the parent running this child is kept out of the jobs to
            // cancel.
            _excludedJobPredicate = new JobIs(job => job == Request.ParentBackgroundJob);
            Summary = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.StopAllO3EServerActivity,
                O3EServers[Request.O3EServerId].Configuration.HostName);
        }

        private void DoJob()
        {
            Phase = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.CancelAllActiveO3EServerJobs,
                O3EServers[Request.O3EServerId].Configuration.HostName);

            IEnumerable<IO3ERepository> repositories = O3EServers[Request.O3EServerId].HostedRepositories;
            foreach (IO3ERepository repository in repositories)
            {
                // Cancellation comes before the unmount, so the repository's active jobs are
                // cancelled before it is unmounted.
                RepositoryJobHelper.CancelAllActiveRepositoryJobs(repository.Id, DateTime.Now, _excludedJobPredicate);

                if (Request.RepositoriesShouldBeUnmounted)
                {
                    Phase = SafeFormatter.Format(O3ELocalization.Culture,
                        O3ELocalization.UnmountO3ERepository,
                        repository.Name);
                    repository.Unmount();
                }
            }
            // The session is closed only after every hosted repository has been handled; an
            // exception from cancelling or unmounting leaves it open.
            O3EServers[Request.O3EServerId].CloseSession();
        }
    }
}
