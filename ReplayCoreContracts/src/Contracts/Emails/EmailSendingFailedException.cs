/*
 * Carries no data beyond Exception itself; the four constructors are the standard set, and the
 * protected one rebuilds the exception from SerializationInfo when it crosses a serialization
 * boundary.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Emails
{
    /// <summary>
    /// An e-mail could not be sent; the inner exception tells why.
    /// </summary>
    [Serializable]
    public class EmailSendingFailedException : Exception
    {
        public EmailSendingFailedException()
        {
        }

        public EmailSendingFailedException(string message)
            : base(message)
        {
        }

        public EmailSendingFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected EmailSendingFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
