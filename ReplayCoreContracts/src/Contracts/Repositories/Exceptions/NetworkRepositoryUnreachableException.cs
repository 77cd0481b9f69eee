using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The network share that holds a repository cannot be reached.
    /// </summary>
    [Serializable]
    public class NetworkRepositoryUnreachableException : RepositoryException
    {
        public NetworkRepositoryUnreachableException()
        {
        }

        public NetworkRepositoryUnreachableException(string message)
            : base(message)
        {
        }

        public NetworkRepositoryUnreachableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NetworkRepositoryUnreachableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
