using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    /// <summary>
    /// Thrown when an Exchange database file is opened again for the same recovery point (or live) while it is open.
    /// </summary>
    [Serializable]
    public class DatabaseAlreadyOpenedException : Exception
    {
        public DatabaseAlreadyOpenedException()
        {
        }

        public DatabaseAlreadyOpenedException(string message)
            : base(message)
        {
        }

        public DatabaseAlreadyOpenedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DatabaseAlreadyOpenedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
