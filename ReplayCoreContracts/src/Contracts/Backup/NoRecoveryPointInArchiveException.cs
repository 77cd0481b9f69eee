using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// Thrown when an archive is asked for but none of the chosen machines has a recovery point
    /// to put into it.
    /// </summary>
    [Serializable]
    public class NoRecoveryPointInArchiveException : Exception
    {
        public NoRecoveryPointInArchiveException() { }

        public NoRecoveryPointInArchiveException(string message) : base(message) { }

        public NoRecoveryPointInArchiveException(string message, Exception innerException) : base(message, innerException) { }

        protected NoRecoveryPointInArchiveException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
