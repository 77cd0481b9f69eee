namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception that describes a condition of failure at the stage of sending
    /// or receiving messages from the network
    /// </summary>
    [Serializable]
    public class SnmpNetworkingException : SnmpException
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpNetworkingException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpNetworkingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        public SnmpNetworkingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpNetworkingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
