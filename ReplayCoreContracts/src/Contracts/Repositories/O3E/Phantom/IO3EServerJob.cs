using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// A job that works on a whole storage server (restart, stop, upgrade) and so on every
    /// repository it hosts.
    /// </summary>
    public interface IO3EServerJob : IBackgroundJob
    {
        Guid O3EServerId { get; }

        IEnumerable<IO3ERepository> Repositories { get; }
    }
}
