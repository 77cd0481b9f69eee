using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IAgentMigrationJob : IBackgroundJob
    {
        event EventHandler ConditionChanged;

        bool LastChainMigrated { get; }

        bool IsPaused { get; }

        bool IsNightlyJob { get; }

        Guid AgentId { get; }

        Guid TargetRepositoryId { get; }

        Guid OriginRepositoryId { get; }


        void TryContinueAsNightlyScheduled();

        void TryContinueByUser();
    }
}
