using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.O3E.Phantom
{
    /// <summary>
    /// A background job that works on an O3E server and the repositories it holds.
    /// </summary>
    public interface IO3EServerJob : IBackgroundJob
    {
        Guid O3EServerId { get; }

        IEnumerable<IRepository> Repositories { get; }
    }
}
