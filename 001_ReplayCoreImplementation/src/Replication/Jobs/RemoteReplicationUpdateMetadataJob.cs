/*
 * Applies metadata sent by a remote master to its local copy of the agent. It updates the agent
 * info, copies volume image components onto the headers of matching local volume images, then
 * starts a metadata cache update for that agent. The request's agent and metadata info can be
 * replaced while the job exists. Cancellation is checked before each image and again before the
 * cache update.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Replication.Jobs
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
	[BackgroundJobStaticInfo(BackgroundJobType.RemoteReplicationUpdateMetadataJob, IsCancelable = true, JobKind = BackgroundJobKind.Other,
		JobProgressUnitName = "none")]
	public sealed class RemoteReplicationUpdateMetadataJob :
		ChildBackgroundJob, IRemoteReplicationUpdateMetadataJob
	{
		public RemoteReplicationUpdateMetadataJob(RemoteReplicationUpdateMetadataJobRequest request)
			: base(request)
		{
			Summary = request.Summary;
		}

		public new RemoteReplicationUpdateMetadataJobRequest Request
		{
			get { return (RemoteReplicationUpdateMetadataJobRequest)base.Request; }
		}

		[ExternalDependency]
		public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

		[ExternalDependency]
		public IMetadataCacheService MetadataCacheService { get; set; }

		protected override Action JobActionInternal
		{
			get
			{
				return DoJob;
			}
		}

		/// <summary>
		/// Runs VerifyJobCanUpdateRequest before the cast. Only AgentInfo and MetadataInfo are
		/// taken from the new request, and then OnRequestChanged is raised.
		/// </summary>
		public override void UpdateJobRequest(BackgroundJobRequest request)
		{
			VerifyJobCanUpdateRequest(request);
			var updateMetadataRequest = (RemoteReplicationUpdateMetadataJobRequest) request;

			Request.AgentInfo = updateMetadataRequest.AgentInfo;
			Request.MetadataInfo = updateMetadataRequest.MetadataInfo;

			OnRequestChanged();
		}

		protected override void InitializeJobInternal()
		{
			//dummy method
		}


		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
			Justification = "Need to catch Exception here")]
		private void DoJob()
		{
			
			Request.RemoteMasterAgent.UpdateAgentInfo(Request.AgentInfo);
			var agentId = Request.RemoteMasterAgent.Id;

			// Ids are compared after ConvertTo54XFormat with the agent id, so a local id and a
			// metadata id that convert to the same value count as one image. ToList fixes the set
			// of images before any header changes.
			var processingVolumeImages = RecoveryPointsProvider
				.QueryRecoveryPoints(agentId)
				.Values
				.SelectMany(rp => rp.VolumeImages)
				.Where(vi => Request.MetadataInfo
					.Any(mi => VolumeImageIdGenerator.ConvertTo54XFormat(mi.Id, agentId) == VolumeImageIdGenerator.ConvertTo54XFormat(vi.Id, agentId)))
				.ToList();
			
			foreach (var image in processingVolumeImages)
			{
				CancellationToken.ThrowIfCancellationRequested();

				// First cannot throw here, because the filter above kept only images that have a
				// match. If several metadata entries match, the first one wins.
				var imageMetadata = Request.MetadataInfo
					.First(x => VolumeImageIdGenerator.ConvertTo54XFormat(x.Id, agentId) == VolumeImageIdGenerator.ConvertTo54XFormat(image.Id, agentId));

				// Replaces only VolumeImageComponents; the rest of the local header is kept.
				image.UpdateHeader(
					header => header.VolumeImageComponents = imageMetadata.ImageHeader.VolumeImageComponents);
			}

			CancellationToken.ThrowIfCancellationRequested();

			// Reached only after every matched image was updated without cancellation.
			MetadataCacheService.StartAgentMetadataCacheUpdate(agentId);
			Logger.Debug("Remote metadata update for agent with id '{0}': remote metadata update finished successfully",
				Request.RemoteMasterAgent.Id);
		}
	}	
}
