/*
 * Exception type for corrupt transfer packages with the usual constructors. The protected
 * serialization constructor lets the Serializable type be rebuilt from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    [Serializable]
    public class CorruptTransferPackageException : Exception
    {
        public CorruptTransferPackageException()
        {
        }

        public CorruptTransferPackageException(string message) : base(message)
        {
        }

        public CorruptTransferPackageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected CorruptTransferPackageException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
