/*
 * Tracks a volume export whose work runs elsewhere: its own action and initialization do nothing,
 * and its state comes from repeated UpdateJobInfo calls carrying BackgroundJobInfo snapshots. The
 * constructor sets a localized summary naming the volume and marks the job running, and once
 * IsDone is true later snapshots are ignored.
 */
namespace Replay.Core.Implementation.Export
{
    using System;

    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Export;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;
    using Replay.Reporting.Contracts;

    /// <summary>
    ///  This is a placeholder class, for requesting the status of an existing volume export job.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.VolumeExport, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class VolumeExportJob : ChildBackgroundJob, IVolumeExportJob
    {
        #region Constructors

        public VolumeExportJob(VolumeExportJobRequest request)
            : base(request)
        {
            // The volume name from the request is inserted into the localized ExportOfVolume text
            // using the export culture.
            this.Summary = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.ExportOfVolume, request.VolumeName);
            this.Status = Replay.Reporting.Contracts.JobStatus.JobRunning;
        }

        #endregion Constructors

        #region Properties

        public VolumeName VolumeName
        {
            get { return this.Request.VolumeName; }
        }

        public new VolumeExportJobRequest Request
        {
            // Narrows the base Request to the request type this job's constructor accepts.
            get { return (VolumeExportJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return this.ActionInternal; }
        }

        #endregion Properties

        #region Methods

        public void UpdateJobInfo(BackgroundJobInfo info)
        {
            // After completion, the final status, progress and failure reason stay fixed whatever
            // later snapshots report.
            if (this.IsDone)
                return;

            this.Status = info.Status;
            this.FailureReason = info.FailureReason;
            this.TotalWork = info.TotalWork;
            this.Progress = info.Progress;
            this.Phase = info.Phase;

            // The unit is parsed only once, from the first snapshot with a non-null unit while
            // this job still has None.
            if (this.WorkUnit == JobProgressUnit.None && info.WorkUnit != null)
            {
                // Work Unit property is 'null' by default on the server side
                this.WorkUnit = JobProgressUnit.Parse(info.WorkUnit);
            }
        }

        protected override void InitializeJobInternal() 
        { }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// JobActionInternal returns this method, so running the job does nothing itself and
        /// progress arrives only through UpdateJobInfo.
        /// </summary>
        private void ActionInternal()
        { }

        #endregion Methods
    }
}
