using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Upgrades the storage server service of a host; the repositories it hosts are unavailable
    /// while it runs.
    /// </summary>
    public interface IO3EServiceUpgradeJob : IParentBackgroundJob, IO3EServerJob
    {
    }
}
