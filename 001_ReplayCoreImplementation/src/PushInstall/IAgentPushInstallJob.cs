/*
 * A child background job bound to one host name, whose deploy status can be updated while the
 * installation runs.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PushInstall;

namespace Replay.Core.Implementation.PushInstall
{
    public interface IAgentPushInstallJob : IChildBackgroundJob
    {
        string HostName { get; }

        void UpdateInstallStatus(DeployStatus status);
    }
}
