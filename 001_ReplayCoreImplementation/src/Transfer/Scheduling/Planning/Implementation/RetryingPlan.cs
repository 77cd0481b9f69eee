using System;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation
{
    /// <summary>
    /// Requests a failed transfer again, up to a number of times, each retry a fixed delay after
    /// the previous one. Every retry carries its number in the request, so the queue and the
    /// events can tell it from a scheduled transfer.
    /// </summary>
    public class RetryingPlan : TransfersPlanBase
    {
        /// <summary>
        /// The pause between two tries of a transfer.
        /// </summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

        private readonly int _maxRetries;
        private int _retryNumber;

        public RetryingPlan(TransferRequest request, int maxRetries)
            : base(ActionType.Request, request, () => false)
        {
            _maxRetries = maxRetries;
        }

        protected override DateTime? SelectNextTime(DateTime from, bool isFirst)
        {
            if (_retryNumber >= _maxRetries)
            {
                return null;
            }

            _retryNumber++;
            Request.RetryNumber = _retryNumber;
            return from.Add(RetryDelay);
        }
    }
}
