/*
 * Runs as a cancelable background job, with progress counted in bytes, that starts a rollup of the
 * requested granularity cells on one agent of the slave core and then waits in the base class's
 * loop before logging success.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.ReplicationRollup, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class ReplicationRollupJob : ChildReplicationEchoedJob, IReplicationRollupJob
    {
        public ReplicationRollupJob(ReplicationRollupJobRequest request) : base(request)
        {
            Summary = ReplicationLocalization.RollingUp;
        }

        public new ReplicationRollupJobRequest Request
        {
            get { return (ReplicationRollupJobRequest)base.Request; }
        }

        protected override System.Action JobActionInternal
        {
            get { return DoJob; }
        }

        private void DoJob()
        {
            Logger.Debug("Replication rollup job '{0}' started.", Id);

            Phase = ReplicationLocalization.RollingUpInProgress;
            // Only the first agent id is used; an empty AgentIds makes First throw and the rollup
            // never starts.
            var slaveAgent = GetAgent(Request.SlaveCoreId, Request.AgentIds.First());

            slaveAgent.StartRollup(Request.GranularityCellsToRollup, Id);

            // The success message below is reached only after this loop returns.
            DoWaitingLoop();

            Logger.Debug("Replication rollup job '{0}' finished successfully.", Id);
        }
    }
}
