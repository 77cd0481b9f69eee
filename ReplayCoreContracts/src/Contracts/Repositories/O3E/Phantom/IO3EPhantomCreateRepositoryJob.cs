using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Creates a Phantom O3E repository on a storage server, deploying the server first when the
    /// request asks for it.
    /// </summary>
    public interface IO3EPhantomCreateRepositoryJob : IParentBackgroundJob, IRepositoryJob
    {
        string RepositoryHost { get; }
    }
}
