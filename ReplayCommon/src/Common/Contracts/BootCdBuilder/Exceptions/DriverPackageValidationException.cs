/*
 * Exception for a driver package that failed validation. It has the usual message and inner
 * exception constructors and a protected serialization constructor that lets it cross a binary
 * serialization boundary, and it adds no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// A driver package given for a boot CD failed its validation.
    /// </summary>
    [Serializable]
    public class DriverPackageValidationException : Exception
    {
        public DriverPackageValidationException()
        {
        }

        public DriverPackageValidationException(string message)
            : base(message)
        {
        }

        public DriverPackageValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DriverPackageValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
