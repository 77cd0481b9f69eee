using Replay.Core.Contracts.BackgroundJobs;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// The request of a child of the incoming replication job: it mirrors a child of the source
    /// Core's job (same id, summary and progress unit) and works on the replicated agent.
    /// </summary>
    public abstract class RemoteReplicationChildJobRequest : ChildBackgroundJobRequest
    {
        public IRemoteReplicatedMasterAgent RemoteMasterAgent { get; set; }

        public string Summary { get; set; }

        public JobProgressUnit JobProgressUnit { get; set; }
    }
}
