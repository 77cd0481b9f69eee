using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary>
    /// A check of a recovery point's volume images found a fault or could not finish.
    /// </summary>
    [Serializable]
    public class RecoveryPointCheckException : Exception
    {
        public RecoveryPointCheckException()
        {
        }

        public RecoveryPointCheckException(string message)
            : base(message)
        {
        }

        public RecoveryPointCheckException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RecoveryPointCheckException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
