/*
 * Declares the information-level event for a finished volume transfer, which carries transfer
 * details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [Event(EventLevel.Information)]
    public class VolumeTransferFinishedEvent : EventBase<TransferEventDetailsInfo>
    {
    }
}
