/*
 * Information-level event with SqlServerEventDetailsInfo: the server name plus the machine and job
 * ids.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Sql
{
    [Event(EventLevel.Information)]
    public class SqlServerStopSucceededEvent : EventBase<SqlServerEventDetailsInfo>
    {
    }
}
