namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An exception that describes failure on receival stage, before sematical
    /// analysis of what was received
    /// </summary>
    [Serializable]
    public class SnmpIncomingMessageParseException : SnmpException
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpIncomingMessageParseException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpIncomingMessageParseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        public SnmpIncomingMessageParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpIncomingMessageParseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
