using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.EnableArchiveLogMode
{
    /// <summary>
    /// Thrown when the Oracle databases of an agent can't be switched to ARCHIVELOG mode (e.g. the full metadata of an instance is missing).
    /// </summary>
    [Serializable]
    public class UnableToEnableArchiveLogModeException : Exception
    {
        public UnableToEnableArchiveLogModeException()
        {
        }

        public UnableToEnableArchiveLogModeException(string message)
            : base(message)
        {
        }

        public UnableToEnableArchiveLogModeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UnableToEnableArchiveLogModeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
