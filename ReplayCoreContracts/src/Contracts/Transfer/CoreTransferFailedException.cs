using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// A transfer (snapshot or base image) from a protected machine to the Core failed.
    /// </summary>
    [Serializable]
    public class CoreTransferFailedException : Exception
    {
        public CoreTransferFailedException()
        {
        }

        public CoreTransferFailedException(string message)
            : base(message)
        {
        }

        public CoreTransferFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CoreTransferFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
