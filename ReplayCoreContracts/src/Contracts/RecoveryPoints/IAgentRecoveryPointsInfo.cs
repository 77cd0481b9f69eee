/*
 * Read-only summary of one agent's recovery points, with primary and secondary repository
 * summaries.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// What the recovery points of an agent amount to.
    /// </summary>
    public interface IAgentRecoveryPointsInfo
    {
        Guid AgentId { get; }

        string AgentDisplayName { get; }

        uint RecoveryPointCount { get; }

        /// <summary>
        /// These are nullable, so an implementation can report no newest or oldest timestamp.
        /// </summary>
        DateTime? NewestDateTimestamp { get; }

        DateTime? OldestDateTimestamp { get; }

        ulong ProtectedDataBytes { get; }

        bool IsEncryptedByRepository { get; }

        bool IsEC2Instance { get; }

        RepositorySummaryInfo RepositorySummaryInfo { get; }

        RepositorySummaryInfo SecondaryRepositorySummaryInfo { get; }
    }
}
