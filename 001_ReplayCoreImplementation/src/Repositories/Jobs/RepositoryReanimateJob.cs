/*
 * Reanimates an O3E repository as a non-cancelable maintenance job. Initialization resolves the
 * repository from RepositoryId and builds the summary. The action then does three things in order:
 * it cancels other active jobs that touch the repository, waiting for them, then reanimates the
 * repository and verifies that it is available. The _repository field is shared by the
 * initialization, the action and the cancellation predicate, so InitializeJobInternal has to run
 * before the action.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.RepositoryReanimate, IsCancelable = false, JobKind = BackgroundJobKind.Maintenence, JobProgressUnitName = "none")]
    public class RepositoryReanimateJob : BackgroundJob, IRepositoryReanimateJob
    {
        private IO3ERepositoryInternal _repository;

        public RepositoryReanimateJob(RepositoryReanimateJobRequest request) : base(request, null)
        {
        }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobRepositoriesRetrieverFactory BackgroundJobRepositoriesRetrieverFactory { get; set; }

        [ExternalDependency]
        public IBackgroundJobsOrganizer BackgroundJobsOrganizer { get; set; }

        public new RepositoryReanimateJobRequest Request => (RepositoryReanimateJobRequest)base.Request;

        public Guid RepositoryId => Request.RepositoryId;

        protected override Action JobActionInternal => Reanimate;

        protected override void InitializeJobInternal()
        {
            // The explicit cast throws InvalidCastException if the registered repository object
            // does not implement IO3ERepositoryInternal.
            _repository = (IO3ERepositoryInternal)RepositoriesProvider.O3ERepositories[RepositoryId];
            Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.ReanimateRepository, _repository.Name);
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch blocks below receive corrupted-state
        /// exceptions from native code, such as access violations, which would otherwise bypass
        /// them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void Reanimate()
        {
            try
            {
                Phase = SafeFormatter.Format(RepositoriesLocalization.Culture,
                    RepositoriesLocalization.CancellingAllActiveRepositoryTasks,
                    _repository.Name);

                // Runs before reanimation so that jobs using this repository are cancelled, or the
                // wait has timed out, before the repository is touched.
                CancelActiveJobsForRepository();

                Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.ReanimateRepository, _repository.Name);

                _repository.Reanimate();

                _repository.VerifyAvailability();
            }
            catch (SEHException e)
            {
                string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceCrash, _repository.Name);
                Logger.ErrorException(e, message);
                throw new RepositoryException(message, e);
            }
            catch (Exception e)
            {
                string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceTryingReconnect, _repository.Name);
                Logger.ErrorException(e, message);
                throw;
            }
        }

        private void CancelActiveJobsForRepository()
        {
            var repositoryRetriever = BackgroundJobRepositoriesRetrieverFactory.Create();
            // Matches a job when any repository id the retriever reports for that job equals this
            // repository's id.
            var repositoryInvolvedInJob = new JobIs(job => repositoryRetriever.GetRepositoriesInvolvedIn(job).Any(id => id == _repository.Id));

            // The predicate cancels only jobs created before this one and skips other reanimate
            // jobs and agent migration jobs. Wait blocks for at most 10,800,000 ms, which is 3
            // hours.
            BackgroundJobsOrganizer.CancelWhere(
                // job is active
                JobIs.Active
                    .And(JobIs.CreatedBefore(CreationTime))
                    .And(repositoryInvolvedInJob)
                    .AndNot(JobIs.OfType<IRepositoryReanimateJob>())
                    .AndNot(JobIs.OfType<IAgentMigrationJob>()))
                .Wait((int)TimeSpan.FromHours(3).TotalMilliseconds);
        }
    }
}
