using System;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    /// <summary>
    ///     Used for storing snapshots persistently.
    ///     Used by PlansFactory for restoring agenda from storage while the service is starting.
    /// </summary>
    public interface IAgentsSnapshotsAgendaStorage : IAgentsSnapshotsAgendaProvider, IDisposable
    {
        /// <summary>
        /// Adds the time, or overwrites an existing one for the same agent and protection group.
        /// </summary>
        void AddOrUpdateNextSnapshotTime(Guid agentId, Guid protectionGroupId, DateTime time);
        /// <summary>
        /// Removes the stored time for this agent and protection group.
        /// </summary>
        void DeleteNextSnapshotTime(Guid agentId, Guid protectionGroupId);
    }
}
