/*
 * A plain exception for a failed check of one SQL Server instance, with only a message and an
 * inner exception; it derives straight from Exception, so a handler for the database variant does
 * not catch it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [Serializable]
    public class InstanceAttachabilityCheckFailedException : Exception
    {
        public InstanceAttachabilityCheckFailedException()
        {
        }

        public InstanceAttachabilityCheckFailedException(string message)
            : base(message)
        {
        }

        public InstanceAttachabilityCheckFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InstanceAttachabilityCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
