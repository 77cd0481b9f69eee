/*
 * Declares a remote echoed child job, a prolonged action whose state is refreshed through
 * UpdateJobInfo with a BackgroundJobInfo.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IChildRemoteReplicationEchoedJob :
        IChildBackgroundJob,
        IProlongedAction
    {
        void UpdateJobInfo(BackgroundJobInfo info);
    }
}
