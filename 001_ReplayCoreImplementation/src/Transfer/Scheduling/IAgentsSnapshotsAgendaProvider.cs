/*
 * Gives next and last snapshot times for an agent, narrowed by protection group or volume name;
 * the results are nullable, so callers must handle a missing time.
 */
using System;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    public interface IAgentsSnapshotsAgendaProvider
    {
        DateTime? NextSnapshotTime(Guid agentId);
        DateTime? NextSnapshotTime(Guid agentId, Guid protectionGroupId);
        DateTime? LastSnapshotTime(Guid agentId);
        DateTime? LastSnapshotTime(Guid agentId, string volumeGuidName);
    }
}
