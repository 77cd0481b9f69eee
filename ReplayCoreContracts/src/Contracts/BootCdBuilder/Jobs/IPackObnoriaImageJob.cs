using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    /// <summary>
    /// A step of the boot CD build, run as a child of the boot CD builder job.
    /// </summary>
    public interface IPackObnoriaImageJob : IChildBackgroundJob
    {
    }
}
