using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.ShadowCopy
{
    /// <summary>
    /// Taking or handling a volume shadow copy on a protected machine failed.
    /// </summary>
    [Serializable]
    public class ShadowCopyException : Exception
    {
        public ShadowCopyException()
        {
        }

        public ShadowCopyException(string message)
            : base(message)
        {
        }

        public ShadowCopyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ShadowCopyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
