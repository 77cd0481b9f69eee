/*
 * Exception for volumes that are not supported, derived from ReplayException, with the standard
 * constructors. These include the one used to deserialize the Serializable type.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts;

namespace Replay.Core.Implementation.Transfer
{
    [Serializable]
    public class VolumeIsNotSupportedException : ReplayException
    {
        public VolumeIsNotSupportedException(string message) : base(message)
        {
        }

        public VolumeIsNotSupportedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public VolumeIsNotSupportedException()
        {
        }

        protected VolumeIsNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
