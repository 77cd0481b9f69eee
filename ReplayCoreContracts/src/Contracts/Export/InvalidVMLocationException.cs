using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The location of an export is not usable: a machine of that name or its files are already there, or the path is wrong.
    /// </summary>
    [Serializable]
    public class InvalidVMLocationException : ExportException
    {
        public InvalidVMLocationException()
        {
        }

        public InvalidVMLocationException(string message)
            : base(message)
        {
        }

        public InvalidVMLocationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidVMLocationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
