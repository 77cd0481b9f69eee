/*
 * Runs storage provisioning as a parent background job. On execution it turns each volume-creation
 * request into a child job through the builder property, then starts the children one at a time
 * and waits for each. If any child throws, CancelChildJobsManually is called and the exception is
 * rethrown. Otherwise the phase is set to finished.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;


namespace Replay.Core.Implementation.Appliance.Jobs
{
	[BackgroundJobStaticInfo(
		jobType: BackgroundJobType.ProvisionStorage,
		IsCancelable = false,
		JobKind = BackgroundJobKind.ParentJob,
		JobProgressUnitName = "none")]
	public sealed class StorageProvisioningJob : ParentBackgroundJob, IStorageProvisioningJob
	{
		public StorageProvisioningJob(StorageProvisioningJobRequest request)
			: base(request)
		{
			Summary = ApplianceLocalization.StorageProvisioningJobSummary;
			Phase = ApplianceLocalization.StorageProvisioningJobPreparePhase;
		}

		[ExternalDependency]
		public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

		public new StorageProvisioningJobRequest Request { get { return (StorageProvisioningJobRequest)base.Request; } }

		protected override Action JobActionInternal { get { return ProvisionStorageTask; } }

		protected override void InitializeJobInternal() { }

		private void ProvisionStorageTask()
		{
			// Every child is built before any starts, so a request that cannot be built fails the
			// job before any volume work begins.
			CreateChildJobs();

			try
			{
				foreach (var job in ChildJobs)
				{
					job.StartJob();
					((IProlongedAction)job).Wait();
				}
			}
			catch (Exception exc)
			{
				Logger.ErrorException(exc, "Storage provisioning job has failed due to an error. Some of the child jobs have not been run yet. Cleaning them up");

				CancelChildJobsManually();

				throw;
			}

			Phase = ApplianceLocalization.StorageProvisioningJobFinishedPhase;
		}

		private void CreateChildJobs()
		{
			// A null or empty volume list fails the job before any child is created.
			if (Request.CreateApplianceVolumeRequests == null || !Request.CreateApplianceVolumeRequests.Any())
			{
				throw new InvalidOperationException(ApplianceLocalization.StorageProvisioningVolumesNotSpecified);
			}

			foreach (var createVolumeRequest in Request.CreateApplianceVolumeRequests)
			{
				// Set before CreateJob so that the built child is linked to this parent.
				createVolumeRequest.ParentBackgroundJob = this;

				var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(createVolumeRequest);

				AddChildJob(childJob);
			}
		}
	}
}
