/*
 * Represents one transfer request waiting in or moving through the queue, with an id, a status, a
 * creation time and a priority. Priority and the forced flag are stored on the wrapped request
 * itself. Status reads and writes share one lock with Ended subscription, and entering Failed,
 * Cancelled or Completed fires Ended. A handler added after that point fires at once. All events
 * run on thread-pool tasks, and handler faults are logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;
using WCFClientBase;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public class TransferQueueEntry : ITransferQueueEntry
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Lower numbers mean higher priority (MaxPriority is 1, MinPriority is 10), so Up
        /// decrements. Example: priority 1 moved Up becomes 0, which the setter clamps back to 1.
        /// </summary>
        private static readonly Dictionary<PriorityChangeType, Action<TransferQueueEntry>> PriorityMovers =
            new Dictionary<PriorityChangeType, Action<TransferQueueEntry>>
            {
                { PriorityChangeType.Default, _ => { } },
                { PriorityChangeType.Up,      e => e.Priority-- },
                { PriorityChangeType.Down,    e => e.Priority++ },
                { PriorityChangeType.Top,     e => e.Priority = MaxPriority },
                { PriorityChangeType.Bottom,  e => e.Priority = MinPriority }
            };

        private readonly object _statusLock = new object();
        private EventHandler<EventArgs> _ended;
        public const int MinPriority = 10;
        public const int DefaultPriority = 5;
        public const int MaxPriority = 1;

        public TransferQueueEntry(TransferRequest request)
        {
            Request = request;
            // Going through the setter clamps the request's stored priority into 1..10; for
            // example, a request priority of 0 becomes 1.
            Priority = request.Priority;

            Id = Guid.NewGuid();
            Status = TransferQueueEntryStatus.InQueue;
            CreationTime = DateTime.Now;
        }

        private TransferQueueEntryStatus _status = TransferQueueEntryStatus.InQueue;

        #region Implementation of ITransferQueueEntry

        public event EventHandler<EventArgs> PriorityChanged;

        public event EventHandler<EventArgs> Cancelling;

        public event EventHandler<EventArgs> Ended
        {
            add
            {
                // Sharing the status lock means a subscriber cannot slip in between a done
                // transition and its notification. If the entry is already done, the handler runs
                // once and is not stored.
                lock (_statusLock)
                {
                    if (IsDone(_status))
                    {
                        On(value);
                    }
                    else
                    {
                        _ended += value;
                    }
                }
            }

            remove
            {
                _ended -= value;
            }
        }

        public Guid Id { get; private set; }

        public ITransferJob TransferJob { get; set; }

        public DateTime CreationTime { get; set; }

        public bool IsForced
        {
            get { return Request.IsForced; }

            set
            {
                // The event fires only on a false-to-true change.
                if (!IsForced & value)
                {
                    On(PriorityChanged);
                }
                Request.IsForced = value;
            }
        }

        public Exception LastError { get; set; }

        public TransferRequest Request { get; private set; }

        public TransferQueueEntryStatus Status
        {
            get
            {
                lock (_statusLock)
                {
                    return _status;
                }
            }

            set
            {
                lock (_statusLock)
                {
                    // Every set to a done status raises Ended, including a repeat set of a status
                    // that is already done.
                    if (IsDone(_status = value))
                    {
                        On(_ended);
                    }
                }
            }
        }

        public int Priority
        {
            get { return Request.Priority; }

            private set
            {
                Request.Priority = Math.Min(Math.Max(value, MaxPriority), MinPriority);

                On(PriorityChanged);
            }
        }

        public TransferQueueEntryInfo ExtractInfo()
        {
            return new TransferQueueEntryInfo
            {
                TransferId = Id,
                Status = Status,
                AgentId = Request.AgentId,
                Priority = Request.Priority,
                RetryCount = Request.RetryNumber,
                VolumeNames = Request.VolumeNames,
                TransferJobInfo = TransferJob == null ? null : TransferJob.SelectInfo(),
                LastError = LastError != null ? new EncapsulatedException(LastError) : null
            };
        }

        public ITransferQueueEntry ChangePriority(PriorityChangeType changeType)
        {
            // A change type missing from PriorityMovers throws KeyNotFoundException.
            PriorityMovers[changeType](this);
            return this;
        }

        public void Cancel()
        {
            // Cancel never changes Status; it only raises Cancelling, unless the entry is already
            // Cancelled.
            if (Status == TransferQueueEntryStatus.Cancelled)
            {
                return;
            }
            On(Cancelling);
        }

        #endregion

        private static bool IsDone(TransferQueueEntryStatus status)
        {
            return status == TransferQueueEntryStatus.Failed ||
                   status == TransferQueueEntryStatus.Cancelled ||
                   status == TransferQueueEntryStatus.Completed;
        }

        private void On(EventHandler<EventArgs> handler)
        {
            if (handler == null)
            {
                return;
            }

            // Handlers run asynchronously, so their exceptions never reach the caller; the
            // OnlyOnFaulted continuation logs them.
            Task.Factory.StartNew(() => handler(this, EventArgs.Empty)).ContinueWith(t =>
                _logger.DebugException(t.Exception, "Failed to execute event handler asynchronously"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public static int SelectActualPriorityFrom(TransferRequest request)
        {
            // Forcing subtracts 100, so a forced request at priority 10 yields -90, lower than any
            // unforced value in 1..10.
            return request.Priority - (request.IsForced ? 1 : 0) * 100;
        }
    }
}
