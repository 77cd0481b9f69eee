/*
 * From a transfer request, selects the detail info used in transfer events and a localized name
 * used for a retry.
 */
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    public interface ITransferRequestEventDetailInfoSelector
    {
        TransferEventDetailsInfo SelectInfo(TransferRequest request);
        string SelectLocalizedRetryName(TransferRequest request);
    }
}
