/*
 * Declares the error-level event raised when a volume transfer fails.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [Event(EventLevel.Error)]
    public class VolumeTransferFailedEvent : EventBase<TransferEventDetailsInfo>
    {
    }
}
