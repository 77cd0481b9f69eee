/*
 * Represents the check of one SQL database as a background job whose body does no work itself. It
 * blocks on a task completion source until another component reports the outcome through
 * SetJobStarted, SetJobSucceeded or SetJobFailed, or the job is canceled. Each report first starts
 * the job if it is still queued, so a success or failure may arrive without an explicit start
 * call. All outcome changes share one lock, and because the Try methods are used, the first
 * outcome set wins and later ones are ignored.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Sql;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Sql
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.AttachabilityDatabase, IsCancelable = true, JobProgressUnitName = "none")]
    public sealed class DatabaseAttachabilityJob : ChildBackgroundJob, IDatabaseAttachabilityJob
    {
        private readonly TaskCompletionSource<object> _taskCompletionSource;
        private readonly object _taskCompletionSourceAccessLock = new object();

        public DatabaseAttachabilityJob(DatabaseAttachabilityJobRequest request) : base(request)
        {
            _taskCompletionSource = new TaskCompletionSource<object>();
            _taskCompletionSource.Task.IgnoreExceptions();
        }

        // Note: Do not remove, cast is used to to narrow type.
        public new DatabaseAttachabilityJobRequest Request => (DatabaseAttachabilityJobRequest)base.Request;

        [ExternalDependency]
        public IDatabaseAttachabilityCheckHelperFactory DatabaseAttachabilityCheckHelperFactory { get; set; }

        public string InstanceName => Request.InstanceName;

        public string DatabaseName => Request.DatabaseName;

        public override IBackgroundJobReportingComponent ReportingComponent => ReportingComponentsFactory.CreateDatabaseAttachabilityJobReportingComponent(this);

        /// <summary>
        /// Wait returns on success. It rethrows a failure set by SetJobFailed wrapped in an
        /// AggregateException, and a cancellation as an AggregateException holding a
        /// TaskCanceledException.
        /// </summary>
        protected override System.Action JobActionInternal => () => _taskCompletionSource.Task.Wait();

        public void SetJobStarted()
        {
            // Holding the lock keeps a start from racing a cancellation or another report on a
            // different thread.
            lock (_taskCompletionSourceAccessLock)
            {
                VerifyJobStarted();
            }
        }

        public void SetJobSucceeded()
        {
            lock (_taskCompletionSourceAccessLock)
            {
                VerifyJobStarted();
                _taskCompletionSource.TrySetResult(null);
            }
        }

        public void SetJobFailed(Exception exception)
        {
            lock (_taskCompletionSourceAccessLock)
            {
                VerifyJobStarted();
                _taskCompletionSource.TrySetException(exception);
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(SqlLocalization.Culture,
                SqlLocalization.SQLDatabaseFromSQLServerInstanceIsBeingCheckedForAttachability, Request.DatabaseName,
                Request.InstanceName);
        }

        protected override void OnCancellation()
        {
            // Cancelling under the same lock means no report can start or complete the job between
            // the task being canceled and the base cancellation.
            lock (_taskCompletionSourceAccessLock)
            {
                _taskCompletionSource.TrySetCanceled();
                base.OnCancellation();
            }
        }

        private void VerifyJobStarted()
        {
            // Only a queued job is started; a job already running or finished is left as is, so
            // repeated reports never start it twice.
            if (Status == JobStatus.Queued)
            {
                StartJob();
            }
        }
    }
}
