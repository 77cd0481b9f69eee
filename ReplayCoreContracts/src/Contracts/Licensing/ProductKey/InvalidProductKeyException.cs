using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts;

namespace Replay.Core.Contracts.Licensing.ProductKey
{
    /// <summary>
    /// A product key was refused: it is not valid, or not for this product or appliance.
    /// </summary>
    [Serializable]
    public class InvalidProductKeyException : ReplayException
    {
        public InvalidProductKeyException()
        {
        }

        public InvalidProductKeyException(string message)
            : base(message)
        {
        }

        public InvalidProductKeyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidProductKeyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
