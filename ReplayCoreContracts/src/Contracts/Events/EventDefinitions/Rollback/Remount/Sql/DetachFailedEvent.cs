/*
 * Error-level event whose details name the SQL server and the database being handled.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Sql
{
    [Event(EventLevel.Error)]
    public class DetachFailedEvent : EventBase<SqlRemountEventDetailsInfo>
    {
    }
}
