using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The job that mounts and maintains a repository at start-up or after an outage.
    /// </summary>
    public interface IMaintainRepositoryJob : IParentBackgroundJob, IRepositoryJob
    {
        RepositoryMaintenanceState RepositoryMaintenanceState { get; set; }

        new Guid RepositoryId { get; }
    }
}
