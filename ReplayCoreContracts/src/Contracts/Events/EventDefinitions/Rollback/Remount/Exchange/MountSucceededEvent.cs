/*
 * Information-level event with Exchange remount details: the machine, the job and the database
 * name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [Event(EventLevel.Information)]
    public class MountSucceededEvent : EventBase<ExchangeRemountEventDetailsInfo>
    {
    }
}
