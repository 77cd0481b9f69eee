/*
 * Exception that carries a numeric error code next to its message and keeps that code when the
 * exception is serialized and read back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// The volume driver library on a protected machine failed; ErrorCode is its HRESULT.
    /// </summary>
    [Serializable]
    public class TevoLibraryErrorException : Exception
    {
        public TevoLibraryErrorException()
        {
        }

        public TevoLibraryErrorException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Only this constructor sets ErrorCode; the others leave it 0.
        /// </summary>
        public TevoLibraryErrorException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public TevoLibraryErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Reads the code under the key that GetObjectData writes; renaming one key without the
        /// other makes deserialization fail, since GetInt32 throws on a missing key.
        /// </summary>
        protected TevoLibraryErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetInt32("ErrorCode");
        }

        public int ErrorCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
