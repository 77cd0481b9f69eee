/*
 * A queued Azure virtual machine deployment that reports its state through events and to the
 * export queue. Creating an entry raises a queued event straight away. StartDeploy pushes the job
 * and registers a continuation that tells the queue the entry is done when the job succeeds, fails
 * or is cancelled. Cancel either finishes the entry itself when no job was started, or cancels the
 * running job and waits for it, leaving the queue notification to that continuation.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Clouds;
using Replay.Core.Contracts.Export;
using Replay.Logging;
using System;

namespace Replay.Core.Implementation.Export
{
    public class DeployQueueEntry : IDeployQueueEntry
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IExportQueueService _queue;
        private readonly DeployCloudVirtualMachineJobRequest _deployCloudVirtualMachineJobRequest;

        public DeployQueueEntry(
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            IExportQueueService queue,
            DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {   
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
            _queue = queue;
            _deployCloudVirtualMachineJobRequest = deployCloudVirtualMachineJobRequest;
            // Each entry gets a fresh id, independent of the request.
            Id = Guid.NewGuid();

            // Raised from the constructor, so every constructed entry emits a queued event whether
            // or not it is ever started.
            NotifyEntryStatus(ExportQueueEntryStatus.Queued);
        }

        public DeployCloudVirtualMachineJobRequest DeployCloudVirtualMachineJobRequest { get { return _deployCloudVirtualMachineJobRequest; } }

        public Guid Id
        {
            get; private set;
        }

        public IBackgroundJob DeployCloudVirtualMachineJob
        {
            get;
            private set;
        }

        /// <summary>
        /// Job is null until this runs, and Cancel checks it to decide who notifies the queue.
        /// </summary>
        public void StartDeploy()
        {
            DeployCloudVirtualMachineJob  = _backgroundJobService.PushJobToStart(_deployCloudVirtualMachineJobRequest);
            // The continuation covers successful, failed and cancelled outcomes, so the queue
            // hears about the entry once the job completes in any of them.
            DeployCloudVirtualMachineJob.ContinueWith(OnDeployFinished, JobStatusFlags.Successful | JobStatusFlags.Failed | JobStatusFlags.Cancelled, true);
        }

        public void Cancel()
        {
            _logger.Info("Cancelling deploy ID '{0}'", DeployCloudVirtualMachineJob == null ? "<null>" : DeployCloudVirtualMachineJob.Id.ToString());

            // No job means no continuation was registered, so the cancelled event and queue
            // notification must be raised here.
            if (DeployCloudVirtualMachineJob == null)
            {
                NotifyEntryStatus(ExportQueueEntryStatus.Cancelled);
                OnDeployFinished();
            }
            else
            {
                // The cancelled event is not raised on this path; the queue is told through the
                // continuation registered in StartDeploy.
                DeployCloudVirtualMachineJob.Cancel();

                try
                {
                    // Blocks the calling thread until the job's task completes.
                    DeployCloudVirtualMachineJob.Task.Wait();
                }
                catch (AggregateException e)
                {
                    // A cancelled or faulted task surfaces as AggregateException from Wait, so it
                    // is logged at debug level rather than rethrown.
                    _logger.DebugException(e, "Task for deploy '{0}' threw an exception while cancelling. That's to be expected", DeployCloudVirtualMachineJob.Id);
                }
            }
        }

        private void OnDeployFinished()
        {
            _queue.DeployQueueEntryCompleted(this);
        }

        /// <summary>
        /// The event details carry only the virtual machine name from the request's configuration.
        /// </summary>
        private void NotifyEntryStatus(ExportQueueEntryStatus exportQueueEntryStatus)
        {
            DeployCloudVirtualMachineEventDetailsInfo detailsInfo = new DeployCloudVirtualMachineEventDetailsInfo
            {
                VirtualMachineNamesSummary = _deployCloudVirtualMachineJobRequest.Configuration.VirtualMachineName
            };

            switch (exportQueueEntryStatus)
            {
                case ExportQueueEntryStatus.Queued:
                    _eventGenerator.GenerateEvent<DeployCloudVirtualMachineQueuedEvent, DeployCloudVirtualMachineEventDetailsInfo>(detailsInfo);
                    break;

                case ExportQueueEntryStatus.Cancelled:
                    _eventGenerator.GenerateEvent<DeployCloudVirtualMachineCanceledEvent, DeployCloudVirtualMachineEventDetailsInfo>(detailsInfo);
                    break;
                    
                // Only Queued and Cancelled have events; any other status throws
                // ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException("exportQueueEntryStatus", exportQueueEntryStatus, null);
            }
        }
    }
}
