/*
 * Tracks one export request from queuing to an end state and wraps the background job that the
 * request starts. The constructor marks the entry Created and raises a queued event. StartExport
 * authenticates to the target location, pushes the request to the background job service and wires
 * success, failure and cancellation callbacks. Every status change goes through the Status setter
 * under _statusLock, which raises the matching export event. For Completed, Invalid and
 * Terminated, the setter also fires Ended handlers on the thread pool. The callbacks report back
 * to the owning queue service through ExportQueueEntryCompleted.
 */
using System;
using System.Linq;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Contracts.Events.EventDefinitions.Export;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Status moves from Created to InProgress and then to Completed, Invalid or Terminated; the
    /// Ended accessor treats only these last three as ended.
    /// </summary>
    public class ExportQueueEntry : IExportQueueEntry
    {
        private readonly IExportQueueService _queue;
        private readonly ExportJobRequest _exportJobRequest;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IEventGenerator _eventGenerator;
        private readonly INetworkShareMapper _networkShareMapper;
        /// <summary>
        /// Guards _status and the choice between firing an Ended handler at once or storing it. A
        /// handler added while the entry is ending is therefore either stored before the terminal
        /// notification reads _ended or sees the terminal status and runs at once.
        /// </summary>
        private readonly object _statusLock = new object();
        private ExportQueueEntryStatus _status;
        /// <summary>
        /// Holds handlers added before the entry ended; NotifyExportJobStatus reads it and fires it
        /// when a terminal status is set.
        /// </summary>
        private EventHandler _ended;

        public ExportQueueEntry(
            IExportQueueService queue, ExportJobRequest exportJobRequest, IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator, INetworkShareMapper networkShareMapper, IAgentNameSelector agentNameSelector)
        {
            _queue = queue;
            _exportJobRequest = exportJobRequest;
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
            _networkShareMapper = networkShareMapper;
            // Generated locally for each entry, separate from the request's JobId that the export
            // events carry.
            Id = Guid.NewGuid();

            _status = ExportQueueEntryStatus.Created;

            // SingleOrDefault gives Guid.Empty when AgentIds is empty and throws when it holds
            // more than one id, so an entry covers at most one agent.
            AgentId = exportJobRequest.AgentIds.SingleOrDefault();
            AgentDisplayName = agentNameSelector.SelectAgentDisplayName(AgentId);

            // _status is already Created, so this raises the queued event directly; going through
            // the setter would raise nothing, because the value does not change.
            NotifyExportJobStatus();
        }

        public event EventHandler Ended
        {
            // Checking the status and storing the handler happen under the same lock the setter
            // uses, so a subscriber cannot slip between the terminal notification and the add.
            add
            {
                lock (_statusLock)
                {
                    switch (Status)
                    {
                        case ExportQueueEntryStatus.Completed:
                        case ExportQueueEntryStatus.Invalid:
                        case ExportQueueEntryStatus.Terminated:
                            // The entry has already ended and its notification has passed, so the
                            // handler is run right away on the thread pool instead of being
                            // stored.
                            On(value);
                            break;
                        default:
                            _ended += value;
                            break;
                    }
                }
            }
            // Removal only affects handlers not yet fired; once On has captured the delegate,
            // removing a handler does not stop that call.
            remove { _ended -= value; }
        }

        public Guid AgentId { get; private set; }


        public string AgentDisplayName { get; private set; }

        public IExportJob ExportJob { get; private set; }

        public Guid Id { get; private set; }

        public ExportJobPriority Priority
        {
            get { return _exportJobRequest.Priority; }
        }

        public Exception LastError { get; private set; }

        public ExportQueueEntryStatus Status
        {
            get
            {
                lock (_statusLock)
                {
                    return _status;
                }
            }
            set
            {
                lock (_statusLock)
                {
                    // Setting the same status again does nothing, so no duplicate event is raised
                    // and Ended is not fired twice.
                    if (_status == value) return;
                    _status = value;
                    // Runs while _statusLock is still held, so the event for this status is raised
                    // before any other status change can get in; Ended handlers themselves run
                    // later on the thread pool.
                    NotifyExportJobStatus();
                }
            }
        }

        public VolumeImageIdsCollection VolumeImageIds
        {
            get { return _exportJobRequest.VolumeImageIds; }
        }

        public ExportJobRequest ExportJobRequest
        {
            get { return _exportJobRequest; }
        }

        /// <summary>
        /// A second start is refused only while the previous job is still running; a finished job
        /// can be replaced by a new one.
        /// </summary>
        public void StartExport()
        {
            if (ExportJob != null && !ExportJob.IsDone)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.AttemptingToStartExportTaskButItsOutstanding, ExportJob.Id));
            }

            // Authentication comes before the status change, so if it throws, the entry stays
            // Created and no started event is raised.
            Replay.Core.Implementation.Export.ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(_networkShareMapper, ExportJobRequest.Location);

            Status = ExportQueueEntryStatus.InProgress;
            // The started event has already been raised by this point; the cast requires the
            // service to return an IExportJob for an export request, otherwise it throws
            // InvalidCastException.
            ExportJob = (IExportJob)_backgroundJobService.PushJobToStart(_exportJobRequest);

            ExportJob.QueuedJobIsCanceled +=
                (sender, args) =>
                {
                    // Reacts only when the sender is the concrete ExportJob class; any other
                    // sender is ignored.
                    var job = sender as ExportJob;
                    if (job != null)
                    {
                        OnExportCancelled();
                    }
                };

            // Chains three continuations, each filtered by a JobStatusFlags value, so the callback
            // matching the job's outcome sets the final Status and notifies the queue.
            ExportJob.ContinueWith(OnExportSucceeded, JobStatusFlags.Succeeded,true)
            .ContinueWith(OnExportFailed, JobStatusFlags.Failed,true)
            .ContinueWith(OnExportCancelled, JobStatusFlags.Cancelled,true);
        }

        /// <summary>
        /// An unstarted entry is terminated directly, a running job is cancelled and waited on, and
        /// an entry that already Completed or became Invalid keeps its status.
        /// </summary>
        public void Cancel()
        {
            _logger.Info("Cancelling export ID '{0}'", ExportJob == null ? "<null>" : ExportJob.Id.ToString());

            // No job exists yet, so there is nothing to cancel; setting Terminated raises the
            // canceled event and fires Ended.
            if (Status == ExportQueueEntryStatus.Created)
            {
                // not started yet
                Status = ExportQueueEntryStatus.Terminated;
            }

            if (Status != ExportQueueEntryStatus.Terminated && ExportJob != null)
            {
                ExportJob.Cancel();

                try
                {
                    // Blocks until the job's task ends; for a cancelled or faulted task, Wait
                    // throws AggregateException, which is logged at debug level and swallowed.
                    ExportJob.Task.Wait();
                }
                catch (AggregateException exception)
                {
                    _logger.DebugException(exception, "Task for export '{0}' threw an exception while cancelling. That's to be expected", ExportJob.Id);
                }
            }

            // Checking and setting under the lock keeps a completion callback from interleaving. A
            // job that finished as Completed or Invalid first keeps that outcome; one already
            // Terminated hits the setter's no-change check.
            lock (_statusLock)
            {
                if (_status != ExportQueueEntryStatus.Completed && _status != ExportQueueEntryStatus.Invalid)
                {
                    Status = ExportQueueEntryStatus.Terminated;
                }
            }
        }

        /// <summary>
        /// Reached from both the queued-cancel event and the Cancelled continuation. The setter's
        /// no-change check stops a second canceled event, but the queue is told on each call.
        /// </summary>
        private void OnExportCancelled()
        {
            _logger.Info("Export task '{0}' was cancelled", ExportJob.Id);
            Status = ExportQueueEntryStatus.Terminated;
            _queue.ExportQueueEntryCompleted(this);
        }

        private void OnExportSucceeded()
        {
            _logger.Info("Export task '{0}' completed successfully", ExportJob.Id);
            Status = ExportQueueEntryStatus.Completed;
            _queue.ExportQueueEntryCompleted(this);
        }

        /// <summary>
        /// LastError must be set before Status, because NotifyExportJobStatus reads it to build the
        /// failed event.
        /// </summary>
        private void OnExportFailed(BackgroundJobInfo jobInfo)
        {
            var exception = jobInfo.FailureReason.ServerException.Exception;

            if (ExportJob != null)
            {
                _logger.ErrorException(exception, "Export task '{0}' failed", ExportJob.Id);
            }
            else
            {
                _logger.ErrorException(exception, "Export task failed");
            }

            LastError = exception;
            Status = ExportQueueEntryStatus.Invalid;
            _queue.ExportQueueEntryCompleted(this);
        }

        /// <summary>
        /// Maps the current status to one event, each carrying the location description, AgentId
        /// and the request's JobId; Created and InProgress do not fire Ended.
        /// </summary>
        private void NotifyExportJobStatus()
        {
            switch (Status)
            {
                case ExportQueueEntryStatus.Created:
                    {
                        var exportQueuedEventDetails =
                            new ExportEventDetailsInfo(_exportJobRequest.Location.Description, AgentId, _exportJobRequest.JobId);
                        _eventGenerator.GenerateEvent<ExportQueuedEvent, ExportEventDetailsInfo>(exportQueuedEventDetails);
                    }
                    break;
                case ExportQueueEntryStatus.InProgress:
                    {
                        var exportStartedEventDetails =
                            new ExportEventDetailsInfo(_exportJobRequest.Location.Description, AgentId, _exportJobRequest.JobId);
                        _eventGenerator.GenerateEvent<ExportStartedEvent, ExportEventDetailsInfo>(exportStartedEventDetails);
                    }
                    break;
                case ExportQueueEntryStatus.Terminated:
                    // Fires Ended before raising the canceled event; the handlers run
                    // asynchronously in any case.
                    On(_ended);
                    {
                        var exportCanceledEventDetails =
                            new ExportEventDetailsInfo(_exportJobRequest.Location.Description, AgentId, _exportJobRequest.JobId);
                        _eventGenerator.GenerateEvent<ExportCanceledEvent, ExportEventDetailsInfo>(exportCanceledEventDetails);
                    }
                    break;
                case ExportQueueEntryStatus.Invalid:
                    On(_ended);
                    {
                        // If no error can be built from LastError, the message falls back to
                        // "<unknown>".
                        var error = ExceptionBeautifier.CreateServerErrorForException(LastError);
                        // The display name is looked up through the queue at failure time, not
                        // taken from the AgentDisplayName captured in the constructor.
                        var agentDisplayName = _queue.GetAgentDisplayNameById(AgentId);
                        var msg = error?.Message ?? "<unknown>";
                        var exportFailedEventDetails = new ExportEventErrorDetailsInfo(msg, error,
                            _exportJobRequest.Location.Description, AgentId, _exportJobRequest.JobId, agentDisplayName);
                        _eventGenerator.GenerateEvent<ExportFailedEvent, ExportEventErrorDetailsInfo>(exportFailedEventDetails);
                    }
                    break;
                case ExportQueueEntryStatus.Completed:
                    On(_ended);
                    {
                        var exportFinishedEventDetails =
                            new ExportEventDetailsInfo(_exportJobRequest.Location.Description, AgentId, _exportJobRequest.JobId);
                        _eventGenerator.GenerateEvent<ExportFinishedEvent, ExportEventDetailsInfo>(exportFinishedEventDetails);
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs the handler on the thread pool, so subscribers never block the caller, which may be
        /// holding _statusLock; a handler's exception is only logged at debug level by the
        /// OnlyOnFaulted continuation.
        /// </summary>
        private void On(EventHandler handler)
        {
            // The local copy fixes the delegate list at call time, so later subscriptions or
            // removals do not change this call.
            var ended = handler;
            if (ended != null)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() => ended(this, EventArgs.Empty))
                    .ContinueWith(
                        t => _logger.DebugException(t.Exception, "Failed to execute event handler asynchronously"),
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
