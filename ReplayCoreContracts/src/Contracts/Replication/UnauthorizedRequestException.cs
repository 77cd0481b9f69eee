using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Exceptions;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The other Core refused the request: the credentials or the certificate given for it were not accepted.
    /// </summary>
    [Serializable]
    public class UnauthorizedRequestException : ReplicationException
    {
        public UnauthorizedRequestException()
        {
        }

        public UnauthorizedRequestException(string message)
            : base(message)
        {
        }

        public UnauthorizedRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UnauthorizedRequestException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
