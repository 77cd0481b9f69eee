/*
 * Error-level event with Oracle details: the server name, machine id and job id.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Oracle
{
    [Event(EventLevel.Error)]
    public class OracleServiceStartFailedEvent : EventBase<OracleEventDetailsInfo>
    {
    }
}
