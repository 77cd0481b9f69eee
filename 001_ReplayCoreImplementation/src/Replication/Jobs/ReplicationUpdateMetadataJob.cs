/*
 * Runs a cancelable background job that asks the first agent on a slave core to update metadata
 * for the given volume images. After starting the update, it waits in the base job's waiting loop.
 * The summary text depends on whether any volume images were named.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
	[BackgroundJobStaticInfo(BackgroundJobType.ReplicationUpdateMetadata, IsCancelable = true, JobProgressUnitName = "none")]
	public sealed class ReplicationUpdateMetadataJob : ChildReplicationEchoedJob, IReplicationUpdateMetadataJob
	{
		public ReplicationUpdateMetadataJob(ReplicationUpdateMetadataJobRequest request)
			: base(request)
		{
			// An empty VolumeImagesToUpdateMetadata selects the general metadata summary, and any
			// entries select the agent-specific one.
			Summary = request.VolumeImagesToUpdateMetadata.Any() ? ReplicationLocalization.UpdatingAgentMetadata : ReplicationLocalization.UpdatingMetadata;
		}

		public new ReplicationUpdateMetadataJobRequest Request => (ReplicationUpdateMetadataJobRequest)base.Request;

		protected override Action JobActionInternal => DoJob;

		private void DoJob()
		{
			Logger.Debug("Replication update metadata job '{0}' has started.", Id);
			Phase = ReplicationLocalization.UpdatingMetadataInProgress;

			// First() throws if AgentIds is empty, and any further agent ids are ignored.
			IRemoteReplicatedSlaveAgent agent = GetAgent(Request.SlaveCoreId, Request.AgentIds.First());
			agent.StartMetadataUpdate(Request.VolumeImagesToUpdateMetadata, Id);

			DoWaitingLoop();

			Logger.Debug("Replication update metadata job '{0}' has finished successfully.", Id);
		}
	}
}
