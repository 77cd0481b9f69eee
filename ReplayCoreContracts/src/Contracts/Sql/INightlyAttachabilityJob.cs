using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The nightly job that checks the attachability of the last recovery point of each machine.
    /// </summary>
    public interface INightlyAttachabilityJob : IParentAttachabilityJob
    {
    }
}
