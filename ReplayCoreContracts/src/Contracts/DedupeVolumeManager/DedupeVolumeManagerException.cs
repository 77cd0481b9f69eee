/*
 * An exception that carries a ResultCodes value along with its message, and keeps that value
 * through wrapping and binary serialization. Wrapping another such exception copies its codes, and
 * the formatting constructor sets them directly. The serialization constructor and GetObjectData
 * move the codes as a UInt64 under the key ResultCodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// An operation of the dedupe engine failed; ResultCodes holds the flags it reported.
    /// </summary>
    [Serializable]
    public class DedupeVolumeManagerException : Exception
    {
        public DedupeVolumeManagerException()
        {
        }

        public DedupeVolumeManagerException(string message)
            : base(message)
        {
        }

        public DedupeVolumeManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
            // Only a direct inner exception of this type passes its codes on; any other inner
            // exception leaves ResultCodes at zero.
            var inner = innerException as DedupeVolumeManagerException;
            if (inner != null)
            {
                ResultCodes = inner.ResultCodes;
            }
        }

        /// <summary>
        /// A null inner exception gives a null message, so the base Exception falls back to its
        /// default message text.
        /// </summary>
        public DedupeVolumeManagerException(Exception innerException)
            : this(innerException == null ? null : innerException.Message, innerException)
        {
        }

        /// <summary>
        /// The message is the format filled with the arguments in the current culture.
        /// </summary>
        public DedupeVolumeManagerException(ResultCodes resultCodes, string format, params object[] args)
            : base(args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args))
        {
            ResultCodes = resultCodes;
        }

        protected DedupeVolumeManagerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must match GetObjectData in key and type; a stream without this entry makes
            // GetUInt64 throw.
            ResultCodes = (ResultCodes)info.GetUInt64("ResultCodes");
        }

        public ResultCodes ResultCodes { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Written as ulong so the serialization constructor can read it back with GetUInt64.
            info.AddValue("ResultCodes", (ulong)ResultCodes);
        }
    }
}
