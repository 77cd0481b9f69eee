using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// The virtual disk library opened a disk with a transport mode that is not one of the preferred ones.
    /// </summary>
    [Serializable]
    public class VddkInvalidTransportException : Exception
    {
        public VddkInvalidTransportException()
        {
        }

        public VddkInvalidTransportException(string message)
            : base(message)
        {
        }

        public VddkInvalidTransportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkInvalidTransportException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
