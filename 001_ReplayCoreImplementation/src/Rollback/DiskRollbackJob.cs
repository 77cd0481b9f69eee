using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Events;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Disk-level rollback: cancelable, with progress counted in bytes.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I know what I'm doing")]
    [BackgroundJobStaticInfo(BackgroundJobType.Rollback, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class DiskRollbackJob : ChildRollbackJob, IChildRollbackJob
    {
        #region .ctors
        public DiskRollbackJob(DiskRollbackJobRequest request)
            : base(request)
        {
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets job request
        /// </summary>
        public new DiskRollbackJobRequest Request
        {
            get { return (DiskRollbackJobRequest)base.Request; }
        }
        #endregion

        #region Protected members
        protected override string DeviceName
        {
            // Used only to name the disk in log messages.
            get { return Request.DiskName.Name; }
        }

        /// <summary>
        /// Holder for custom cancellation code that gets executed first on cancellation
        /// </summary>
        protected override void OnCancellation()
        {
            Logger.Debug("Rollback for disk '{0}' is being canceled. Waiting for the agent driver's response", Request.DiskName.Name);
            // Phase is set before the base cancellation runs, so the job shows it is cancelling
            // while the agent responds.
            Phase = RollbackLocalization.CancelingVolumeRollback;

            base.OnCancellation();
        }

        /// <summary>
        /// Jobs should override this method with implementation of custom initialization logic.
        /// </summary>
        /// <remarks>
        /// If a job needs its own initialization with logging and exception handling,
        /// PerformInitialization method should be overriden instead of using a private
        /// Initialize method or any other non-standard mechanism.
        /// </remarks>
        protected override void InitializeJobInternal()
        {
            // This status is the marker UpdateJobStatusInternal checks to set the phase and start
            // time on the first running status.
            RollbackStatus = JobStatus.WaitingForChildJobs;
            Summary = SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.RollingBackTheDisk, Request.DiskName.Name);
            // Used capacity stands as the total until the agent reports its own byte count.
            TotalWork = Request.UsedCapacity;
        }
        #endregion
    }
}
