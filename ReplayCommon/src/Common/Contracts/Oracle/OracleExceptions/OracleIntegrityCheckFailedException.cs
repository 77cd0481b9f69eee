using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle.OracleExceptions
{
    /// <summary>
    /// Thrown with a message when an Oracle integrity check fails. It is serializable through the
    /// protected constructor.
    /// </summary>
    [Serializable]
    public class OracleIntegrityCheckFailedException : Exception
    {
        public OracleIntegrityCheckFailedException()
        {
        }

        public OracleIntegrityCheckFailedException(string message)
            : base(message)
        {
        }

        public OracleIntegrityCheckFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data so it survives crossing a serialization
        /// boundary.
        /// </summary>
        protected OracleIntegrityCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
