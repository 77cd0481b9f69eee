using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A call of the storage management API (MSFT_Disk, MSFT_Partition, ...) failed or found nothing.
    /// </summary>
    [Serializable]
    public class MsftException : Exception
    {
        public MsftException()
        {
        }

        public MsftException(string message)
            : base(message)
        {
        }

        public MsftException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MsftException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
