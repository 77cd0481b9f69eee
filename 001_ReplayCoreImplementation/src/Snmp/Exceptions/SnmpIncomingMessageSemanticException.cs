namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An exception that describes a failure condition of semantical analysis
    /// of incoming message (it was as a whole structurally valid)
    /// </summary>
    [Serializable]
    public class SnmpIncomingMessageSemanticException : SnmpIncomingMessageParseException
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpIncomingMessageSemanticException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpIncomingMessageSemanticException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        public SnmpIncomingMessageSemanticException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpIncomingMessageSemanticException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
