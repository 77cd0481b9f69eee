/*
 * Base class for replication child jobs. It holds an injected remote-cores provider and lets
 * subclasses resolve a replicated agent on a named slave core; its initialization step does
 * nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
	public abstract class ChildReplicationJob : ChildBackgroundJob, IChildReplicationJob
	{
		protected ChildReplicationJob(ChildBackgroundJobRequest request)
			: base(request)
		{
			
		}


		[ExternalDependency]
		public IRemoteCoresProvider RemoteCoresProvider { get; set; }

		/// <summary>
		/// Indexes AllSlaveCores by the slave core id, then asks that core for the agent through
		/// FindReplicatedAgentByIdWithVerify. RemoteCoresProvider must be injected before this is
		/// called.
		/// </summary>
		protected IRemoteReplicatedSlaveAgent GetAgent(Guid slaveCoreId, Guid agentId)
		{
			return RemoteCoresProvider.AllSlaveCores[slaveCoreId].FindReplicatedAgentByIdWithVerify(agentId);
		}

		protected override void InitializeJobInternal()
		{
			// dummy method
		}
	}
}
