using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The job that creates a repository (its callers, the agents and repository services, find it among the active jobs).
    /// </summary>
    public interface ICreateRepositoryJob : IParentBackgroundJob, IRepositoryJob
    {
        new Guid RepositoryId { get; }

        string RepositoryHost { get; }
    }
}
