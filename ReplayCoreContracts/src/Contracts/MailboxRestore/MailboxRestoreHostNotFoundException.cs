using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    /// <summary>
    /// Thrown when the mailbox restore host of an opened database can not be started, reached or found.
    /// </summary>
    [Serializable]
    public class MailboxRestoreHostNotFoundException : Exception
    {
        public MailboxRestoreHostNotFoundException()
        {
        }

        public MailboxRestoreHostNotFoundException(string message)
            : base(message)
        {
        }

        public MailboxRestoreHostNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MailboxRestoreHostNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
