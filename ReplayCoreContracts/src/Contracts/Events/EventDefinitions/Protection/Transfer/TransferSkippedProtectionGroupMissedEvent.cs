/*
 * Declares a warning-level event that carries TransferEventDetailsInfo details and adds no members
 * of its own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [Event(EventLevel.Warning)]
    public class TransferSkippedProtectionGroupMissedEvent : EventBase<TransferEventDetailsInfo>
    {
    }
}
