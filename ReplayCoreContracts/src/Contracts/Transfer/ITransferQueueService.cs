using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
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
