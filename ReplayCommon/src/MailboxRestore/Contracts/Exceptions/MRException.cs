/*
 * A general exception of the mailbox restore, with the standard exception constructors, including
 * the one for serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Exceptions
{
    [Serializable]
    public class MRException : Exception
    {
        public MRException()
        {
        }

        public MRException(string message)
            : base(message)
        {
        }

        public MRException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the message and inner exception stored by the base class.
        /// </summary>
        protected MRException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
