/*
 * Runs the optimization of one DVM repository as a cancelable background job.
 * InitializeJobInternal must run before the job action, because it resolves the repository from
 * the provider by the request's id and the action relies on it. The action then asks the
 * repository for an optimizer and drives it, mapping the optimizer's work onto the job's TotalWork
 * and Progress. Cancel can arrive from another thread at any time. It shares _optimizer and
 * _canceled with the job action under _optimizerLock, so a cancel that comes before the optimizer
 * exists is applied as soon as the optimizer is handed over.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    /// <summary>
    /// Optimizes one DVM repository: the repository emits an optimizer for its plan (built when
    /// missing or when the request forces it) and the job runs it, reporting the optimizer's work
    /// as its progress. Cancel cancels the optimizer; the repository events are reported through
    /// the optimization reporting component.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RepositoryOptimization, IsCancelable = true)]
    public class RepositoryOptimizationJob : BackgroundJob, IRepositoryJob
    {
        /// <summary>
        /// Guards _optimizer and _canceled, which Cancel writes from a thread other than the one
        /// running DoJobInternal.
        /// </summary>
        private readonly object _optimizerLock = new object();
        private IDvmRepositoryInternal _repository;
        private IRepositoryOptimizer _optimizer;
        /// <summary>
        /// Set by Cancel and never reset; DoJobInternal checks it once the optimizer exists, so a
        /// cancel that came earlier is not lost.
        /// </summary>
        private bool _canceled;

        public RepositoryOptimizationJob(RepositoryOptimizationJobRequest request)
            : base(request)
        {
        }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        public new RepositoryOptimizationJobRequest Request
        {
            get { return (RepositoryOptimizationJobRequest)base.Request; }
        }

        public Guid RepositoryId
        {
            get { return Request.RepositoryId; }
        }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // Before InitializeJobInternal has resolved the repository, the component is given
                // an empty name.
                var name = _repository != null ? _repository.Name : string.Empty;
                return ReportingComponentsFactory.CreateOptimizationJobReportingComponent(this, RepositoryId, name);
            }
        }

        protected override Action JobActionInternal
        {
            get { return DoJobInternal; }
        }

        public override void Cancel()
        {
            lock (_optimizerLock)
            {
                _canceled = true;
                if (_optimizer != null)
                {
                    _optimizer.Cancel();
                }
            }

            base.Cancel();
        }

        protected override void InitializeJobInternal()
        {
            IRepository repository = RepositoriesProvider.AllRepositories[Request.RepositoryId];
            // The cast yields null for any repository that is not a DVM repository, and the check
            // below turns that into an exception naming it.
            _repository = repository as IDvmRepositoryInternal;
            if (_repository == null)
            {
                throw new InvalidOperationException(string.Format(
                    "Repository '{0}' is not a DVM repository and can not be optimized", repository.Name));
            }

            Summary = _repository.Name;
        }

        private void DoJobInternal()
        {
            // The using disposes the optimizer on every way out, including the early return on
            // cancel.
            using (var optimizer = _repository.EmitRepositoryOptimizer(Request.ForciblyRebuildPlan))
            {
                lock (_optimizerLock)
                {
                    _optimizer = optimizer;
                    // A Cancel that ran before the assignment above found no optimizer to cancel,
                    // so the flag is checked here; any Cancel after the assignment reaches the
                    // optimizer directly.
                    if (_canceled)
                    {
                        optimizer.Cancel();
                        return;
                    }
                }

                TotalWork = optimizer.TotalWork;
                // Reported progress is clamped so it never exceeds TotalWork: with TotalWork 100,
                // a report of 120 shows as 100.
                optimizer.Do(done => Progress = Math.Min(done, TotalWork));

                lock (_optimizerLock)
                {
                    // Cleared so that a later Cancel does not reach an optimizer that is about to
                    // be disposed.
                    _optimizer = null;
                }
            }

            // Reached only after Do returns, not after the early cancel return, and sets the job
            // to full progress.
            Progress = TotalWork;
        }
    }
}
