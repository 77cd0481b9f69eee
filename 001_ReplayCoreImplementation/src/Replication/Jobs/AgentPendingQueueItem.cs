using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// An agent waiting in the replication queue for one target Core. Two items are equal when they
    /// are for the same agent and target, so the queue holds at most one item for each pair.
    /// </summary>
    public class AgentPendingQueueItem : IEquatable<AgentPendingQueueItem>
    {
        public AgentPendingQueueItem(AgentReplicationPriority priority, Guid agentId, Guid slaveCoreId, int maxParallelStreams)
            : this(priority, agentId, slaveCoreId, maxParallelStreams, 0, false, false, null)
        {
        }

        public AgentPendingQueueItem(
            AgentReplicationPriority priority,
            Guid agentId,
            Guid slaveCoreId,
            int maxParallelStreams,
            int retryCount,
            bool isForced,
            bool forceFixOrphans,
            IEnumerable<string> forcedVolumeImageIds)
        {
            Priority = priority;
            AgentId = agentId;
            SlaveCoreId = slaveCoreId;
            MaxParallelStreams = maxParallelStreams;
            RetryCount = retryCount;
            IsForced = isForced;
            ForceFixOrphans = forceFixOrphans;
            ForcedVolumeImageIds = forcedVolumeImageIds == null ? null : forcedVolumeImageIds.ToList();
        }

        public AgentReplicationPriority Priority { get; set; }

        public Guid AgentId { get; private set; }

        public Guid SlaveCoreId { get; private set; }

        public int MaxParallelStreams { get; private set; }

        /// <summary>
        /// How many times the item was taken from the queue without its job starting.
        /// </summary>
        public int RetryCount { get; set; }

        public bool IsForced { get; private set; }

        public bool ForceFixOrphans { get; private set; }

        public IList<string> ForcedVolumeImageIds { get; private set; }

        public bool Equals(AgentPendingQueueItem other)
        {
            return other != null && other.AgentId == AgentId && other.SlaveCoreId == SlaveCoreId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AgentPendingQueueItem);
        }

        public override int GetHashCode()
        {
            return AgentId.GetHashCode() ^ SlaveCoreId.GetHashCode();
        }
    }
}
