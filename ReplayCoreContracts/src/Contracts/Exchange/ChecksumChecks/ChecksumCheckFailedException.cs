/*
 * An exception that carries, next to its message, the collection of pages that failed verification
 * in a database check.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    /// <summary>
    /// Pages of an Exchange database do not match their checksums.
    /// </summary>
    [Serializable]
    public class ChecksumCheckFailedException : DatabaseCheckFailedBaseException
    {
        /// <summary>
        /// The collection is stored by reference, not copied, so later changes by the caller show
        /// through the property.
        /// </summary>
        public ChecksumCheckFailedException(string message, PageVerificationFailedResultCollection pageVerificationFailedResultCollection)
            : base(message)
        {
            PageVerificationFailedResultCollection = pageVerificationFailedResultCollection;
        }

        protected ChecksumCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The private setter means only the public constructor assigns this property. It is null
        /// if the caller passed null.
        /// </summary>
        public PageVerificationFailedResultCollection PageVerificationFailedResultCollection { get; private set; }
    }
}
