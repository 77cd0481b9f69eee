/*
 * A plain exception for a failed attachability check that carries only a message and an inner
 * exception; it derives straight from Exception, so catching it does not catch the database or
 * instance variants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [Serializable]
    public class AttachabilityCheckFailedException : Exception
    {
        public AttachabilityCheckFailedException()
        {
        }

        public AttachabilityCheckFailedException(string message)
            : base(message)
        {
        }

        public AttachabilityCheckFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AttachabilityCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
