/*
 * An exception type for a backup target that cannot be used, with the usual four constructors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    [Serializable]
    public class InvalidBackupTargetException : Exception
    {
        public InvalidBackupTargetException() { }

        public InvalidBackupTargetException(string message) : base(message) { }

        public InvalidBackupTargetException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Rebuilds the exception from serialization data, which the Serializable attribute needs.
        /// </summary>
        protected InvalidBackupTargetException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
