/*
 * Warning-level event carrying ExchangeRemountEventDetailsInfo: the machine, the job and the
 * Exchange database name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [Event(EventLevel.Warning)]
    public class MailStoreAlreadyDismountedEvent : EventBase<ExchangeRemountEventDetailsInfo>
    {
    }
}
