using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A job that works on one repository; jobs that would clash on it look it up by its id.
    /// </summary>
    public interface IRepositoryJob : IBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
