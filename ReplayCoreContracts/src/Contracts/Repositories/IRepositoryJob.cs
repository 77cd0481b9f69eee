using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A background job that works on one repository.
    /// </summary>
    public interface IRepositoryJob : IBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
