using System;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// An .inf file whose text can't be read as an .inf file (a bad section header, an unterminated quote).
    /// </summary>
    [Serializable]
    public class InfParsingException : Exception
    {
        public InfParsingException()
        {
        }

        public InfParsingException(string message)
            : base(message)
        {
        }

        public InfParsingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InfParsingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
