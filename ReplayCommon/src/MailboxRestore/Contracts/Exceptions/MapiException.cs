/*
 * An exception that carries the MAPI error code of a failed call; the code travels with the
 * exception when it is serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Exceptions
{
    [Serializable]
    public class MapiException : Exception
    {
        public MapiException(string message, int mapiErrorCode)
            : base(message)
        {
            MapiErrorCode = mapiErrorCode;
        }

        /// <summary>
        /// Gets the MAPI error code (an HRESULT, e.g. 0x80040201 when the address book can't be opened).
        /// </summary>
        public int MapiErrorCode { get; private set; }

        /// <summary>
        /// Constructors without a code leave MapiErrorCode at 0.
        /// </summary>
        public MapiException()
        {
        }

        public MapiException(string message)
            : base(message)
        {
        }

        public MapiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Reads the code that GetObjectData stores under the same name; the two keys must stay
        /// equal.
        /// </summary>
        protected MapiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            MapiErrorCode = info.GetInt32("MapiErrorCode");
        }

        /// <summary>
        /// Adds the code to what the base exception stores.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("MapiErrorCode", MapiErrorCode);
        }
    }
}
