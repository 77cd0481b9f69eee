using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    /// <summary>
    /// The child job of a maintenance (or integrity check) that mounts one repository.
    /// </summary>
    public interface IMountRepositoryJob : IChildBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
