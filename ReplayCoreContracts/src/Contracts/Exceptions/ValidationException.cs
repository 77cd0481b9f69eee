using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exceptions
{
    /// <summary>
    /// A request or a target failed validation before the work was started.
    /// </summary>
    [Serializable]
    public class ValidationException : Exception
    {
        public ValidationException()
        {
        }

        public ValidationException(string message)
            : base(message)
        {
        }

        public ValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
