/*
 * Runs the restore of the appliance configuration as one child job and blocks until it ends.
 * Before it runs, the host must have set BackgroundJobInstanceBuilder, and the request must hold
 * at least one repository mount point. The child is registered with this parent before it starts.
 * If it fails, the error is logged, the children are cancelled and the error is passed on.
 */
using System;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    /// <summary>
    /// Restores the appliance configuration from the repository volumes (RASR): runs one
    /// RestoreApplianceConfigurationJob as its child. Excludes StorageProvisioningJob and itself
    /// (BackgroundJobsCompatibilityRulesStorage).
    /// </summary>
    [BackgroundJobStaticInfo(
        jobType: BackgroundJobType.RestoreProvisioning,
        IsCancelable = false,
        JobKind = BackgroundJobKind.ParentJob,
        JobProgressUnitName = "none")]
    public sealed class RestoreProvisioningJob : ParentBackgroundJob
    {
        public RestoreProvisioningJob(RestoreProvisioningJobRequest request)
            : base(request)
        {
            Summary = ApplianceLocalization.RestoreProvisioningJobSummary;
            Phase = ApplianceLocalization.RestoreProvisioningJobReadConfigurationPhase;
        }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// The request given to the constructor, cast back to its own type; it hides the base
        /// property of the same name.
        /// </summary>
        public new RestoreProvisioningJobRequest Request { get { return (RestoreProvisioningJobRequest)base.Request; } }

        protected override Action JobActionInternal { get { return RestoreProvisioningTask; } }

        protected override void InitializeJobInternal() { }

        private void RestoreProvisioningTask()
        {
            // An absent list and an empty list both stop the job before any child is created.
            if (Request.RepositoryVolumeMountPoints == null || Request.RepositoryVolumeMountPoints.Count == 0)
            {
                throw new InvalidOperationException(ApplianceLocalization.BackupLocationNotFoundError);
            }

            var restoreRequest = new RestoreApplianceConfigurationJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryVolumeMountPoints = Request.RepositoryVolumeMountPoints
            };
            var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(restoreRequest);
            // Added before StartJob, so the CancelChildJobsManually call in the catch below can
            // already reach this child.
            AddChildJob(childJob);

            try
            {
                childJob.StartJob();
                ((IProlongedAction)childJob).Wait();
            }
            catch (Exception exc)
            {
                Logger.ErrorException(exc, "Restore provisioning job has failed due to an error.");
                CancelChildJobsManually();
                // A bare throw keeps the child's original stack trace, and the success phase below
                // is never set.
                throw;
            }

            Phase = ApplianceLocalization.SuccessFinishedPhase;
        }
    }
}
