/*
 * Serializable exception, with the usual four constructors, for a machine that has no Exchange
 * server.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// No Exchange server is installed on the protected machine.
    /// </summary>
    [Serializable]
    public class ExchangeInstanceNotFoundException : Exception
    {
        /// <summary>
        /// The parameterless constructor leaves the default message of Exception.
        /// </summary>
        public ExchangeInstanceNotFoundException()
        {
        }

        public ExchangeInstanceNotFoundException(string message)
            : base(message)
        {
        }

        public ExchangeInstanceNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception when it is deserialized.
        /// </summary>
        protected ExchangeInstanceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
