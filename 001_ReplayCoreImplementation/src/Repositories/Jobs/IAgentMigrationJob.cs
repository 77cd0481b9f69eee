using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    /// <summary>
    /// A job that moves the recovery points of an agent from one repository to another.
    /// </summary>
    public interface IAgentMigrationJob : IBackgroundJob
    {
        Guid OriginRepositoryId { get; }

        Guid TargetRepositoryId { get; }
    }
}
