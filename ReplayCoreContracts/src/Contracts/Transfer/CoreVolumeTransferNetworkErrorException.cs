/*
 * Defines an exception for a network failure during a volume transfer, with the usual constructors
 * plus one that takes only the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// The network connection to the data service of a protected machine failed during a volume
    /// transfer.
    /// </summary>
    [Serializable]
    public class CoreVolumeTransferNetworkErrorException : Exception
    {
        public CoreVolumeTransferNetworkErrorException()
        {
        }

        public CoreVolumeTransferNetworkErrorException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// This constructor reuses the inner exception's message. When innerException is null, both
        /// the message and the inner exception are null, and Exception then gives its own default
        /// message.
        /// </summary>
        public CoreVolumeTransferNetworkErrorException(Exception innerException)
            : base(innerException == null ? null : innerException.Message, innerException)
        {
        }

        public CoreVolumeTransferNetworkErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The Serializable attribute relies on this constructor to rebuild the exception from
        /// serialized data.
        /// </summary>
        protected CoreVolumeTransferNetworkErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
