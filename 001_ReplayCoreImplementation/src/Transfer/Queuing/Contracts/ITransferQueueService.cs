using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    /// <summary>
    /// The queue of transfers: requests wait in it by priority until a transfer job is started
    /// for them, at most as many at a time as the settings allow.
    /// </summary>
    public interface ITransferQueueService
    {
        TransferQueueEntryInfoCollection AllEntriesInfo { get; }

        TransferQueueEntryInfoCollection RunningEntriesInfo { get; }

        TransferQueueEntryInfoCollection PendingEntriesInfo { get; }

        uint MaxRetries { get; }

        event EventHandler<ValueEventArgs<ITransferQueueEntry>> EntryEnded;

        IEnumerable<ITransferQueueEntry> EnqueueTransfers(IEnumerable<TransferRequest> requests);

        ITransferQueueEntry EnqueueTransfer(TransferRequest request);

        void DeactivateScheduledTransfers(IEnumerable<TransferRequest> requests);

        ITransferQueueEntry GetEntry(Guid id);

        void CancelAll();
    }
}
