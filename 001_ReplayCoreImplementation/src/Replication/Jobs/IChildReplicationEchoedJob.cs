/*
 * Declares an echoed child replication job, extending IChildReplicationJob with a method that
 * accepts BackgroundJobInfo updates.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IChildReplicationEchoedJob :
        IChildReplicationJob
    {
        void UpdateJobInfo(BackgroundJobInfo info);
    }
}
