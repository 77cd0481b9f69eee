namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// Tells that the recovery points of an agent were deleted from a repository.
    /// </summary>
    public class AgentRecoveryPointsDeletedEventArgs : EventArgs
    {
        public Guid AgentId { get; set; }

        public Guid RepositoryId { get; set; }
    }
}
