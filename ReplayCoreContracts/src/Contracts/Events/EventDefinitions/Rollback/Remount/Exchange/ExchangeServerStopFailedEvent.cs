/*
 * Error-level event reusing the Exchange server details with their two service counts.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [Event(EventLevel.Error)]
    public class ExchangeServerStopFailedEvent : EventBase<ExchangeServerEventDetailsInfo>
    {
    }
}
