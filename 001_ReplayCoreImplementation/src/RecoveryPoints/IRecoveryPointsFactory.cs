namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Creates the (empty) recovery points that the catalog gathers volume images into.
    /// </summary>
    public interface IRecoveryPointsFactory
    {
        /// <summary>
        /// Creates the recovery point of the agent taken at <paramref name="createTimestamp"/> in the repository.
        /// </summary>
        IRecoveryPoint Create(Guid agentId, Guid repositoryId, DateTime createTimestamp);
    }
}
