/*
 * Information-level event carrying OracleEventDetailsInfo: one machine id, a job id and a server
 * name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Oracle
{
    [Event(EventLevel.Information)]
    public class OracleDatabaseStartSucceededEvent : EventBase<OracleEventDetailsInfo>
    {
    }
}
