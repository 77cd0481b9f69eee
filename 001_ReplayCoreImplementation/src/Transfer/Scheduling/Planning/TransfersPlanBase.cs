using System;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning
{
    /// <summary>
    /// A plan of the transfer scheduler: the times at which it acts on one transfer request, one
    /// time per MoveNext. The plan is its own info, so the schedule hands the request and the
    /// action back with every time that comes.
    /// </summary>
    public abstract class TransfersPlanBase : ITransfersPlan, ITransfersPlanInfo
    {
        private readonly Func<bool> _isPaused;
        private DateTime? _current;

        protected TransfersPlanBase(ActionType actionType, TransferRequest request, Func<bool> isPaused)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            ActionType = actionType;
            Request = request;
            _isPaused = isPaused ?? (() => false);
        }

        public ITransfersPlanInfo Info => this;

        public ActionType ActionType { get; private set; }

        public TransferRequest Request { get; private set; }

        /// <summary>
        /// Asked each time the plan acts, so pausing or resuming protection takes effect at the
        /// next planned time.
        /// </summary>
        public bool IsPaused => _isPaused();

        public DateTime Current
        {
            get
            {
                if (!_current.HasValue)
                {
                    throw new InvalidOperationException("The plan has not been started.");
                }

                return _current.Value;
            }
        }

        object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            var from = _current ?? DateTime.Now;
            var next = SelectNextTime(from, !_current.HasValue);
            if (!next.HasValue || next.Value == Constants.Never)
            {
                return false;
            }

            _current = next.Value;
            return true;
        }

        public void Reset()
        {
            _current = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The first time after from at which the plan acts; null when it never acts again.
        /// isFirst is true for the first time asked for, which may be from itself.
        /// </summary>
        protected abstract DateTime? SelectNextTime(DateTime from, bool isFirst);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
