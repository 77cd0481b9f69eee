using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// An export of a recovery point to a virtual machine could not be prepared or carried out.
    /// </summary>
    [Serializable]
    public class ExportException : Exception
    {
        public ExportException()
        {
        }

        public ExportException(string message)
            : base(message)
        {
        }

        public ExportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ExportException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
