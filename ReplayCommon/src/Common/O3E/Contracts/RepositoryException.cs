using System;
using System.Runtime.Serialization;

namespace Replay.Common.O3E.Contracts
{
    /// <summary>
    /// A repository that failed: offline, or an O3E error (the inner exception) that its operation met.
    /// </summary>
    [Serializable]
    public class RepositoryException : Exception
    {
        public RepositoryException()
        {
        }

        public RepositoryException(string message)
            : base(message)
        {
        }

        public RepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
