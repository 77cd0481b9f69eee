/*
 * Information-level event for an Exchange database that finished opening, with database details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.MailboxRestore
{
    [Event(EventLevel.Information)]
    public class ExchangeDatabaseOpenedEvent : EventBase<DatabaseEventDetailsInfo>
    {
    }
}
