using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Thrown when an Exchange version given as text (e.g. "Exchange 2013 SP1") names no version the Core knows.
    /// </summary>
    [Serializable]
    public class UnknownExchangeVersionException : Exception
    {
        public UnknownExchangeVersionException()
        {
        }

        public UnknownExchangeVersionException(string message)
            : base(message)
        {
        }

        public UnknownExchangeVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UnknownExchangeVersionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
