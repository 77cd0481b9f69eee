using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// The transfer of one volume from a protected machine to the Core failed.
    /// </summary>
    [Serializable]
    public class CoreVolumeTransferFailedException : Exception
    {
        public CoreVolumeTransferFailedException()
        {
        }

        public CoreVolumeTransferFailedException(string message)
            : base(message)
        {
        }

        public CoreVolumeTransferFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CoreVolumeTransferFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
