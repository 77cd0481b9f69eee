/*
 * Offers the usual constructors: none, a message, and a message with an inner exception.
 * [Serializable] together with the protected SerializationInfo constructor lets serialization
 * rebuild it, including its message.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    /// <summary>
    /// Creating a bare metal restore USB key failed.
    /// </summary>
    [Serializable]
    public class CreateBmrUsbKeyException : Exception
    {
        public CreateBmrUsbKeyException()
        {
        }

        public CreateBmrUsbKeyException(string message)
            : base(message)
        {
        }

        public CreateBmrUsbKeyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CreateBmrUsbKeyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
