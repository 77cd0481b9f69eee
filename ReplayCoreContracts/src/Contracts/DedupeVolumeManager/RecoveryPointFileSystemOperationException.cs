using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// An operation on a recovery point file system (RPFS) of a dedupe volume failed.
    /// </summary>
    [Serializable]
    public class RecoveryPointFileSystemOperationException : DedupeVolumeManagerException
    {
        public RecoveryPointFileSystemOperationException()
        {
        }

        public RecoveryPointFileSystemOperationException(string message)
            : base(message)
        {
        }

        public RecoveryPointFileSystemOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rethrows a file system failure on the caller's thread, keeping its message and result codes.
        /// </summary>
        public RecoveryPointFileSystemOperationException(Exception innerException)
            : base(innerException)
        {
        }

        public RecoveryPointFileSystemOperationException(ResultCodes resultCodes, string format, params object[] args)
            : base(resultCodes, format, args)
        {
        }

        protected RecoveryPointFileSystemOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
