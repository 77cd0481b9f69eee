using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts
{
    /// <summary>
    /// The data of a report could not be gathered or the report could not be built.
    /// </summary>
    [Serializable]
    public class ReportingException : Exception
    {
        public ReportingException()
        {
        }

        public ReportingException(string message)
            : base(message)
        {
        }

        public ReportingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ReportingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
