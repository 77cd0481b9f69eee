namespace Replay.Core.Implementation.Snmp.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception describing the condition of SnmpDataObject store registry lacking
    /// the store type that is required by the object instance being deserialized
    /// </summary>
    [Serializable]
    public class SnmpDataObjectStoreNotFoundException : Exception
    {
        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        public SnmpDataObjectStoreNotFoundException()
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        public SnmpDataObjectStoreNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Inner exception</param>
        public SnmpDataObjectStoreNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Create new instance of the exception
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected SnmpDataObjectStoreNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
