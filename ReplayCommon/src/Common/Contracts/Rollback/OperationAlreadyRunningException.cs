using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// Thrown by the agent when it is asked to start an operation (such as a rollback) while the
    /// same operation is already running on it; the running operation must then not be cancelled.
    /// </summary>
    [Serializable]
    public class OperationAlreadyRunningException : ReplayException
    {
        public OperationAlreadyRunningException()
        {
        }

        public OperationAlreadyRunningException(string message)
            : base(message)
        {
        }

        public OperationAlreadyRunningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OperationAlreadyRunningException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
