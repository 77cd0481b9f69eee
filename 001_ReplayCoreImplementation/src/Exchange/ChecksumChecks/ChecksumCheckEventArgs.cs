using Replay.Core.Contracts.Exchange.ChecksumChecks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    using System;

    /// <summary>
    /// Holds event data for the checksum check.
    /// </summary>
    public class ChecksumCheckEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChecksumCheckEventArgs"/> class.
        /// </summary>
        /// <param name="failedResultCollection">The failed result collection.</param>
        public ChecksumCheckEventArgs(PageVerificationFailedResultCollection failedResultCollection)
        {
            // Stored as the same reference, with no copy and no null check.
            FailedResultCollection = failedResultCollection;
        }

        /// <summary>
        /// Gets the failed verification results.
        /// </summary>
        public PageVerificationFailedResultCollection FailedResultCollection { get; private set; }
    }
}
