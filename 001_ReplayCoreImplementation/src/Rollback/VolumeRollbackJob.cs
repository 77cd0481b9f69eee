/*
 * Defines the child rollback job for one volume: on initialization it marks itself running, sets a
 * localized summary naming the source, and sizes its progress to the volume's used capacity.
 */
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Rollback;
using Replay.Reporting.Contracts;


namespace Replay.Core.Implementation.Rollback
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I know what I'm doing")]
	[Core.Implementation.BackgroundJobs.BackgroundJobStaticInfo((Core.Contracts.BackgroundJobs.BackgroundJobType)(-37), IsCancelable = false, JobProgressUnitName = "bytes")]
    public class VolumeRollbackJob : ChildRollbackJob
    {
        public VolumeRollbackJob(VolumeRollbackJobRequest request) : base(request) { }

        public new VolumeRollbackJobRequest Request => (VolumeRollbackJobRequest)base.Request;
		/// <summary>
		/// Uses the volume's display name, while the summary below uses the request's source name.
		/// </summary>
		protected override string DeviceName => Request.VolumeName.DisplayName;

        protected override void InitializeJobInternal()
        {
            RollbackStatus = JobStatus.Running;
            Summary = SafeFormatter.Format(RollbackLocalization.Culture,
                RollbackLocalization.RollingBackTheVolume, Request.SourceName);
            // The attribute sets the progress unit to bytes, so total work is the used capacity
            // rather than the full volume size.
            TotalWork = Request.UsedCapacity;
        }
    }
}
