/*
 * Declares an agent migration job between an origin and a target repository. It exposes paused,
 * nightly and last-chain state, a condition-changed event and two ways to continue: as scheduled
 * nightly or by the user.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories.O3E.Phantom;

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

        /// <summary>
        /// Hides the base Request with the migration-specific request type.
        /// </summary>
        new AgentMigrationJobRequest Request { get; }


        void TryContinueAsNightlyScheduled();

        void TryContinueByUser();
    }
}
