/*
 * A transfer held by the queue, carrying its request, job, status, priority, forced flag and last
 * error. It raises events when its priority changes, when it is cancelling and when it ends.
 * ExtractInfo turns it into a serializable TransferQueueEntryInfo, and ChangePriority takes a
 * PriorityChangeType and returns an entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    public interface ITransferQueueEntry
    {
        event EventHandler<EventArgs> PriorityChanged;
        event EventHandler<EventArgs> Cancelling;
        event EventHandler<EventArgs> Ended;
        Guid Id { get; }
        ITransferJob TransferJob { get; set; }
        DateTime CreationTime { get; set; }
        bool IsForced { get; set; }
        Exception LastError { get; set; }
        TransferRequest Request { get; }
        TransferQueueEntryStatus Status { get; set; }
        int Priority { get; }
        TransferQueueEntryInfo ExtractInfo();
        ITransferQueueEntry ChangePriority(PriorityChangeType changeType);
        void Cancel();
    }
}
