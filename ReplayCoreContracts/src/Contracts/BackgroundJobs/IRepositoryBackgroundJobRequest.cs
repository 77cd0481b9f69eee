using System;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A job request that works on one repository.
    /// </summary>
    public interface IRepositoryBackgroundJobRequest
    {
        Guid RepositoryId { get; }
    }
}
