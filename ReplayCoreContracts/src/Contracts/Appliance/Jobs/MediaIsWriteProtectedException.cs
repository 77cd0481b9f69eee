/*
 * Declares a serializable exception type with the standard constructor set: none, a message, a
 * message plus an inner exception, and the protected deserialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    /// <summary>
    /// The removable media to write to is write-protected.
    /// </summary>
    [Serializable]
    public class MediaIsWriteProtectedException : Exception
    {
        public MediaIsWriteProtectedException()
        {
        }

        public MediaIsWriteProtectedException(string message)
            : base(message)
        {
        }

        public MediaIsWriteProtectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Required for a [Serializable] exception so serialization can rebuild it; the type adds
        /// no fields, so the base restores all state.
        /// </summary>
        protected MediaIsWriteProtectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
