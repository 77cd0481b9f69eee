/*
 * A plain exception for a failed check of one database, carrying only a message and an inner
 * exception; like the instance and whole-check variants it derives straight from Exception, so
 * none catches another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [Serializable]
    public class DatabaseAttachabilityCheckFailedException : Exception
    {
        public DatabaseAttachabilityCheckFailedException()
        {
        }

        public DatabaseAttachabilityCheckFailedException(string message)
            : base(message)
        {
        }

        public DatabaseAttachabilityCheckFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DatabaseAttachabilityCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
