namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An exception that describes a failure condition of scanning incoming bytes
    /// in unexpected manner, e.g. trailing data
    /// </summary>
    [Serializable]
    public class SnmpIncomingBytesScanException : SnmpIncomingMessageParseException
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpIncomingBytesScanException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpIncomingBytesScanException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner exception</param>
        public SnmpIncomingBytesScanException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpIncomingBytesScanException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
