namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    using System;

    using Common.Contracts;

    using Core.Contracts.BackgroundJobs;
    using Core.Contracts.DeferredDelete;
    using Core.Contracts.Events;
    using Core.Contracts.Events.EventDefinitions.DvmRepository;
    using Core.Contracts.Repositories;
    using Core.Contracts.Utilities;
    using Core.Implementation.BackgroundJobs;
    using Core.Implementation.DeferredDelete.Contracts;
    using Core.Implementation.DeferredDelete.Contracts.Localization;
    using Core.Implementation.Repositories;
    using Core.Implementation.RecoveryPoints;

    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// The index file delete job.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Do not need to override Dispose")]
    [BackgroundJobStaticInfo(
        BackgroundJobType.IndexFileDelete, IsCancelable = true, JobProgressUnitName = "bytes", JobKind = BackgroundJobKind.Auxiliary
    )]
    public class IndexFileDeleteJob : ParentBackgroundJob, IIndexFileDeleteJob
    {
        #region Fields

        /// <summary>
        /// The repository.
        /// </summary>
        private IDvmRepositoryInternal _repository;

        /// <summary>
        /// The RPFS files delete helper.
        /// </summary>
        private RpfsFilesDeleteHelper _rpfsFilesDeleteHelper;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexFileDeleteJob"/> class.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        public IndexFileDeleteJob(IndexFileDeleteJobRequest request)
            : base(request)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the repositories provider.
        /// </summary>
        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        /// <summary>
        /// Gets or sets the repository service.
        /// </summary>
        [ExternalDependency]
        public IDvmRepositoryService RepositoryService { get; set; }

        /// <summary>
        /// Gets or sets the file version delete helper factory;
        /// </summary>
        [ExternalDependency]
        public IFileVersionDeleteHelperFactory FileVersionDeleteHelperFactory { get; set; }

        /// <summary>
        /// Read on every ReportingComponent access to decide whether this job reports anything at
        /// all.
        /// </summary>
        [ExternalDependency]
        public IEventsService EventsService { get; set; }

        /// <summary>
        /// Gets source request.
        /// </summary>
        public new IndexFileDeleteJobRequest Request
        {
            get
            {
                // The only constructor takes an IndexFileDeleteJobRequest, so this cast holds for
                // every instance.
                return (IndexFileDeleteJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets the reporting component; returns null when service jobs notifications are disabled.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // This is checked on each read, so turning notifications off takes effect while
                // the job is running.
                if (!EventsService.ServiceJobsNotificationEnabled)
                {
                    return null;
                }

                return base.ReportingComponent;
            }
        }

        /// <summary>
        /// Gets JobActionInternal.
        /// </summary>
        protected override Action JobActionInternal
        {
            get
            {
                // The base class runs this delegate as the job body.
                return this.DeleteFileTask;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The initialize job internal.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // The request carries only the repository id, so the repository is looked up here
            // before anything else uses it.
            this._repository = (IDvmRepositoryInternal)this.RepositoriesProvider.AllRepositories[this.Request.RepositoryId];

            var config = RepositoryService.ReadConfiguration();
            // Passed unchanged to the RPFS helper, along with the job's cancellation token and
            // both callbacks.
            ulong deleteIndexInterval = config.FlushDeleteIndexInterval;

            // The helper reports progress and per-file errors back through these callbacks, so
            // they are in place before DeleteFileTask runs.
            this._rpfsFilesDeleteHelper = new RpfsFilesDeleteHelper(this._repository, deleteIndexInterval, this.CancellationToken, this.IncrementalProgressCallback, this.DeferredDeleteErrorCallback, this.FileVersionDeleteHelperFactory.Create(_repository));
            this.Summary = SafeFormatter.Format(DeferredDeleteLocalization.Culture, DeferredDeleteLocalization.DeletingIndexRpfsFile);
        }

        /// <summary>
        /// The delete file task.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "As it was.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's ok.")]
        protected void DeleteFileTask()
        {
            // A job cancelled before it starts queues nothing.
            this.CancellationToken.ThrowIfCancellationRequested();
            var version = this.Request.FileVersion as IFileVersionInternal;

            try
            {
                // A null version means this job only drains entries already in the persistent
                // queue.
                if (version != null)
                {
                    _rpfsFilesDeleteHelper.PutFileVersionInQueue(version);
                }
                else
                {
                    Logger.Trace("File version is null for repository '{0}', it's OK if we force cleaning of the persistent queue.", this._repository.Name);
                }
            }

            catch (Exception ex)
            {
                // The event carries version number 0 when the request had no version.
                EventGenerator.GenerateEvent<RepositoryVersionDeleteErrorEvent, RepositoryVersionDeleteErrorDetailsInfo>(
                    new RepositoryVersionDeleteErrorDetailsInfo(
                        this._repository.Id, 
                        this._repository.Name, 
                        ex, version != null ? version.Number : 0ul));

                // Rethrown so the job fails, and RemoveRpfsFilesFromQueue is skipped for a version
                // that never reached the queue.
                throw;
            }

            // This runs both for a queued version and for a null request. Exceptions from here are
            // not turned into a RepositoryVersionDeleteErrorEvent.
            _rpfsFilesDeleteHelper.RemoveRpfsFilesFromQueue();
        }

        /// <summary>
        /// The incremental progress callback.
        /// </summary>
        /// <param name="progress">
        /// The progress.
        /// </param>
        /// <param name="total">
        /// The total.
        /// </param>
        private void IncrementalProgressCallback(ulong progress, ulong total)
        {
            // The progress argument is a delta that is added to Progress. A total of 0 leaves
            // TotalWork unchanged. Example: calls (100, 1000) then (50, 0) give TotalWork 1000 and
            // Progress 150, both in bytes.
            if (total != 0 && this.TotalWork != total)
            {
                this.TotalWork = total;
            }

            this.Progress = this.Progress + progress;
        }

        /// <summary>
        /// The deferred delete error callback.
        /// </summary>
        /// <param name="exception">
        /// The exception.
        /// </param>
        /// <param name="rpfsFileId">
        /// The RPFS file id.
        /// </param>
        private void DeferredDeleteErrorCallback(Exception exception, ulong rpfsFileId)
        {
            // Turns a single file failure into a RepositoryFileDeleteErrorEvent that carries the
            // RPFS file id.
            EventGenerator.GenerateEvent<RepositoryFileDeleteErrorEvent, RepositoryFileDeleteErrorDetailsInfo>(
                new RepositoryFileDeleteErrorDetailsInfo(this._repository.Id, this._repository.Name, exception, rpfsFileId));
        }

        #endregion
    }
}
