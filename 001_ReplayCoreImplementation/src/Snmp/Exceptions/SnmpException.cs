namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception describing unspecific SNMP stack condition
    /// </summary>
    [Serializable]
    public class SnmpException : Exception
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        public SnmpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
