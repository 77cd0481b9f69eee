/*
 * Runs deferred deletion of file versions for one repository on a long-running background task.
 * Callers add versions to a bounded in-memory queue, which also marks them uncommitted. The task
 * takes them one at a time and starts, or reuses, an index file delete job for each, waiting for
 * that job to finish. Repository unmounting pauses the cleaner, and mounting resumes it with a
 * fresh queue and token. Service shutdown only stops new items from being queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    /// <summary>
    /// Allows to clean repository queue deletion without actually doing it in the memory.
    /// </summary>
    public sealed class RepositoryCleaner : IRepositoryCleaner, IDisposable
    {
        /// <summary>
        /// This bound is necessary to apply back pressure <see href="https://msdn.microsoft.com/en-us/library/dd997370(v=vs.110).aspx#"/>.
        /// </summary>
        private const int QueueBoundedCapacity = 10000000; //10M objects

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IDvmRepositoryInternal _repository;
        private readonly IFileVersionDeleteHelper _fileVersionDeleteHelper;
        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Bounded to 10,000,000 items, so Add blocks once the queue is full. CreateQueue replaces
        /// it after a stop, because a completed queue accepts nothing more, and Dispose sets it to
        /// null. A null entry means: drain the persistent deletion queue without a specific
        /// version.
        /// </summary>
        private BlockingCollection<IFileVersionInternal> _queue;
        /// <summary>
        /// Holds 0 or 1. StartBackgroundDelete sets it to 1 with CompareExchange. It goes back to 0
        /// when the delete task ends, or when an earlier task is still running.
        /// </summary>
        private int _isDeletingStarted;

        /// <summary>
        /// Replaced before each new delete task; a token already canceled by a stop would end the
        /// next loop at once.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private Task _deleteTask;
        private IIndexFileDeleteJob _deleteJob;
        /// <summary>
        /// Written by status events and shutdown, and read by enqueue calls on other threads.
        /// </summary>
        private volatile bool _isStopping;

        public RepositoryCleaner(
            IDvmRepositoryInternal repository,
            IFileVersionDeleteHelper fileVersionDeleteHelper,
            IBackgroundJobService backgroundJobService,
            IServicesContainer servicesContainer)
        {
            _queue = new BlockingCollection<IFileVersionInternal>(QueueBoundedCapacity);
            _repository = repository;
            _fileVersionDeleteHelper = fileVersionDeleteHelper;
            _backgroundJobService = backgroundJobService;

            // Created here so that a stop arriving before any delete has a source to cancel.
            this.RefreshCancellationTokenSource();
            repository.RepositoryStatusChanged += this.RepositoryStatusChangedHandler;
            // Shutdown only completes the queue. The running loop drains what is left, then ends
            // when TryTake returns false.
            servicesContainer.ShuttingDown += (_, __) => StopQueueingItems();
        }

        public void StopInstance()
        {
            StopInstanceInternal();
        }

        public void EnqueueForDelete(IFileVersionInternal version)
        {
            // Items offered after a stop are dropped: they are neither queued nor marked.
            if (!_isStopping)
            {
                _queue.Add(version);
                _fileVersionDeleteHelper.MarkFileVersionUncommitted(version);

                this.StartBackgroundDelete();
            }
        }

        /// <summary>
        /// The null item is handled only by a delete loop that is already running or starts later;
        /// this method does not start one.
        /// </summary>
        public void StartDeleteItemsFormPersistentQueue()
        {
            if (!_isStopping)
            {
                // by * convention * null should be interpreted as "fast delete"
                _queue.Add(null);
            }
        }

        public IEnumerable<IFileVersionInternal> GetCurrentQueueSnapshot()
        {
            // Returns an empty sequence after Dispose; otherwise a copy of the items waiting at
            // this moment.
            return _queue?.ToArray() ?? Enumerable.Empty<IFileVersionInternal>();
        }

        public bool TryTake(out IFileVersionInternal fileVersionInternal, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            return _queue.TryTake(out fileVersionInternal, millisecondsTimeout, cancellationToken);
        }

        public void Dispose()
        {
            this._logger.Trace("Deleting cleaner for repository '{0}'", this._repository.Name);

            if (_cancellationSource != null)
            {
                _cancellationSource.Dispose();
            }

            if (_queue != null)
            {
                _queue.Dispose();
                // Setting the field to null makes GetCurrentQueueSnapshot return an empty sequence
                // afterwards.
                _queue = null;
            }

            this._repository.RepositoryStatusChanged -= this.RepositoryStatusChangedHandler;

            _logger.Trace("Cleaner for repository {0} deleted", this._repository.Name);
        }

        private void RepositoryStatusChangedHandler(object sender, RepositoryStatusChangedEventArgs e)
        {
            switch (e.NewStatus)
            {
                case RepositoryStatus.Mounted:
                    {
                        _logger.Debug("Repository '{0}' has been mounted. Repository cleaner will be resumed", _repository.Name);

                        // The old queue was completed by the stop, so a new one is needed. The
                        // flag is cleared only after the swap, so enqueue calls made in between
                        // are dropped instead of reaching the completed queue.
                        if (_isStopping)
                        {
                            this.CreateQueue();
                            _isStopping = false;
                        }

                        this.StartBackgroundDelete();
                    }
                    break;
                case RepositoryStatus.Unmounting:
                    {
                        _logger.Debug("Repository '{0}' started unmounting. Repository cleaner will be paused", _repository.Name);
                        // Completes the queue, cancels the loop and its job, and waits for both,
                        // so this handler blocks until deletion stops.
                        this.StopInstanceInternal();
                    }
                    break;
                case RepositoryStatus.NotReachable:
                case RepositoryStatus.Undefined:
                    {
                        _logger.Error("Repository '{0}' is not reachable at the moment. Repository cleaner is about to fail", _repository.Name);
                    }
                    break;
            }        
        }

        private void CreateQueue()
        {
            if (_queue != null)
            {
                _queue.Dispose();
            }
            _queue = new BlockingCollection<IFileVersionInternal>(QueueBoundedCapacity);
        }

        /// <summary>
        /// Starts deleting items from the queue in the background.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should clean repository quitely")]
        private void StartBackgroundDelete()
        {
            // only one thread for all the queue per RepositoryCleaner should run
            if (IsBackgroundDeleteStarted())
            {
                // Another caller already holds the flag, so a loop is running or starting.
                return;
            }

            // The flag was just claimed, but a task from an earlier start has not finished yet.
            // The claim is released and no second task is started.
            if (IsDeleteTaskInProgress())
            {
                Interlocked.Exchange(ref _isDeletingStarted, 0);
                return;
            }

            _logger.Debug("Starting background delete on repository '{0}'", _repository.Name);

            this.RefreshCancellationTokenSource();

            // LongRunning, because the loop blocks on TryTake and on each job's Wait for as long
            // as the queue stays open.
            _deleteTask = Task.Factory.StartNew(
                    () =>
                        {
                            try
                            {
                                this.CleanRepository();
                            }
                            catch (OperationCanceledException oce)
                            {
                                // Cancellation, whether direct or wrapped by a job's Wait, ends
                                // the loop with a warning. Other AggregateExceptions are logged
                                // and rethrown, which leaves the task faulted.
                                _logger.WarnException(oce, "Cleaning repository {0} was canceled.", _repository.Name);
                            }
                            catch (AggregateException ae)
                            {
                                if (ae.InnerException is OperationCanceledException)
                                {
                                    _logger.WarnException(ae, "Cleaning repository {0} was canceled.", _repository.Name);
                                }
                                else
                                {
                                    _logger.ErrorException(ae, "An error occurred while performing repository '{0}' clean up", _repository.Name);
                                    throw;
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.ErrorException(e, "An error occurred while performing repository '{0}' clean up", _repository.Name);
                            }
                            finally
                            {
                                // Releases the flag on every exit, so a later enqueue or mount can
                                // start a new loop.
                                _isDeletingStarted = 0;
                            }
                        },
                    TaskCreationOptions.LongRunning);
        }

        private bool IsBackgroundDeleteStarted()
        {
            // Sets the flag to 1 only if it was 0, and returns true when it was already 1; false
            // means this caller has just claimed it.
            return Interlocked.CompareExchange(ref _isDeletingStarted, 1, 0) == 1;
        }

        private bool IsDeleteTaskInProgress()
        {
            return _deleteTask != null &&
                   _deleteTask.Status != TaskStatus.Canceled &&
                   _deleteTask.Status != TaskStatus.RanToCompletion &&
                   _deleteTask.Status != TaskStatus.Faulted;
        }

        private void CleanRepository()
        {
            _logger.Debug("Cleaning of repository '{0}' has been started", _repository.Name);

            try
            {
                // Retained for the whole loop and released in finally, so every exit, cancellation
                // included, releases it.
                _repository.BufferService.RetainZeroBuffer();

                // this removes all the items actually belonging to the persistent queue:
                // the files will be removed omitting in-memory queue,
                // the supplied file version is meaningless at that time
                if (_repository.DeletionQueue.Count > 0)
                {
                    _cancellationSource.Token.ThrowIfCancellationRequested();
                    // A job with a null version only drains the persistent deletion queue, so
                    // items left there earlier are removed before any in-memory item.
                    this._deleteJob = this.StartFileDeleteJob(null);

                    this._deleteJob.Wait();
                }

                IFileVersionInternal fileVersionInternal;
                // Blocks until an item arrives. It returns false once the queue is completed and
                // empty, which ends the loop normally; a canceled token throws instead.
                while (_queue.TryTake(out fileVersionInternal, -1, _cancellationSource.Token))
                {
                    _cancellationSource.Token.ThrowIfCancellationRequested();
                
                    // Jobs run one at a time, each awaited before the next item is taken; a queued
                    // null becomes a drain-only job.
                    this._deleteJob = this.StartFileDeleteJob(fileVersionInternal); 
                    this._deleteJob.Wait();
                }
            }
            finally
            {
                _repository.BufferService.ReleaseZeroBuffer();
            }

            _logger.Debug("Clean repository '{0}' finished", _repository.Name);
        }

        private void StopQueueingItems()
        {
            if (!_isStopping)
            {
                // Set before CompleteAdding, so EnqueueForDelete stops calling Add on the queue
                // being completed.
                _isStopping = true;

                if (_queue != null)
                {
                    _queue.CompleteAdding();
                }
            }
        }

        private void StopInstanceInternal()
        {
            this.StopQueueingItems();

            _logger.Debug("Stop is requested for cleaner on repository '{0}'", _repository.Name);

            // Cancels the token passed to TryTake, which wakes a loop that is blocked waiting for
            // items.
            _cancellationSource.Cancel();

            if (_deleteJob != null && !_deleteJob.IsDone)
            {
                // The current job is canceled and awaited. A wrapped OperationCanceledException is
                // expected and ignored; anything else is logged and rethrown.
                _deleteJob.Cancel();

                try
                {
                    _deleteJob.Wait();
                }
                catch (AggregateException ae)
                {
                    // ignore "Task was cancelled"
                    // but rethrow anything else
                    if (!(ae.InnerException is OperationCanceledException))
                    {
                        _logger.ErrorException(ae, "Failed to cancel {0} for repository '{1}'", _deleteJob.JobLoggingName, _repository.Name);
                        throw;
                    }
                }
            }

            try
            {
                if (_deleteTask != null)
                {
                    // The loop catches its own cancellation, so an exception here is unexpected;
                    // it is only logged.
                    _deleteTask.Wait();
                }
            }
            catch (AggregateException ae)
            {
                _logger.ErrorException(ae, "Failed to cancel current background delete operations for repository '{0}'", _repository.Name);
            }
        }

        private void RefreshCancellationTokenSource()
        {
            if (_cancellationSource != null)
            {
                _cancellationSource.Dispose();
            }

            _cancellationSource = new CancellationTokenSource();
        }

        private IIndexFileDeleteJob StartFileDeleteJob(IFileVersionInternal fileVersion)
        {
            var currentJobs =  _backgroundJobService.BackgroundJobsProvider.ActiveJobs;
            var filesDeleteJobs = currentJobs.OfType<IIndexFileDeleteJob>();
            var filesDeleteJobBindedToRepository = filesDeleteJobs.Where(x => ((IndexFileDeleteJobRequest)x.Request).RepositoryId == this._repository.Id);
            var jobIsAlreadyInProgress = filesDeleteJobBindedToRepository.FirstOrDefault();

            // An active job for this repository is returned and waited on instead of starting
            // another; the given version is not passed to it.
            if (jobIsAlreadyInProgress != null)
            {
                return jobIsAlreadyInProgress;
            }

            var request = new IndexFileDeleteJobRequest
            {
                FileVersion = fileVersion,
                RepositoryId = this._repository.Id
            };

            // The request carries the version, or null to drain the persistent queue; the caller
            // waits on the returned job.
            var job = (IIndexFileDeleteJob)_backgroundJobService.PushJobToStart(request);
            return job;
        }
    }
}
