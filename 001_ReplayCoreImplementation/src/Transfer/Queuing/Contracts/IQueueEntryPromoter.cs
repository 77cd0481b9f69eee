/*
 * Checks a queued entry against a request and returns a concrete TransferQueueEntry from the
 * Implementation namespace.
 */
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    public interface IQueueEntryPromoter
    {
        TransferQueueEntry TryPromote(TransferQueueEntry suspectInRelevance, TransferRequest request);
    }
}
