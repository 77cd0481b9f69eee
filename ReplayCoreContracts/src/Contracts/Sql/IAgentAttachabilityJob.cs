using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The child job of a nightly attachability check for one machine.
    /// </summary>
    public interface IAgentAttachabilityJob : IChildBackgroundJob
    {
    }
}
