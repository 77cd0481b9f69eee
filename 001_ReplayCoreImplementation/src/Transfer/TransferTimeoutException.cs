/*
 * Exception type for transfer timeouts, derived from Exception with the usual four constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

#pragma warning disable S3925 // "ISerializable" should be implemented correctly
namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// <see cref="https://www.owasp.org/index.php/.NET_Security_Cheat_Sheet#Review_custom_exception_classes"/>
    /// </summary>
    [Serializable]
    public class TransferTimeoutException : Exception
    {
        public TransferTimeoutException()
        {
        }

        public TransferTimeoutException(string message) : base(message)
        {
        }

        public TransferTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the base Exception state, and since the class adds no fields, nothing else has
        /// to be read.
        /// </summary>
        protected TransferTimeoutException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)    
        {
        }
    }
}
#pragma warning restore S3925 // "ISerializable" should be implemented correctly
