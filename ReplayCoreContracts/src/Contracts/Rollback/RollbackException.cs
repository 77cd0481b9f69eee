using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Rollback
{
    /// <summary>
    /// A rollback can't go on: its request does not fit the machine or its devices.
    /// </summary>
    [Serializable]
    public class RollbackException : Exception
    {
        public RollbackException()
        {
        }

        public RollbackException(string message)
            : base(message)
        {
        }

        public RollbackException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RollbackException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
