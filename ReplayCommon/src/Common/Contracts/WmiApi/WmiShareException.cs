/*
 * A WmiException subtype, so a catch of WmiException also takes it. It has no constructor taking a
 * result code, so its ResultCode stays 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi
{
    [Serializable]
    public class WmiShareException : WmiException
    {
        public WmiShareException()
        {
        }

        public WmiShareException(string message)
            : base(message)
        {
        }

        public WmiShareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the [Serializable] exception be rebuilt when it is deserialized.
        /// </summary>
        protected WmiShareException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
