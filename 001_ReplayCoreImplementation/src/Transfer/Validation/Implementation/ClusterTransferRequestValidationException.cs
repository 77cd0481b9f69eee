/*
 * Exception thrown when a cluster transfer request fails validation, offering ReplayException's
 * usual constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation
{
    [Serializable]
    public class ClusterTransferRequestValidationException : ReplayException
    {
        public ClusterTransferRequestValidationException()
        {
        }

        public ClusterTransferRequestValidationException(string message)
            : base(message)
        {
        }

        public ClusterTransferRequestValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the Serializable exception be rebuilt when it is deserialized.
        /// </summary>
        protected ClusterTransferRequestValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
