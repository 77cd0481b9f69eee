// Stand-in for Microsoft.Storage.Vds, Windows' Virtual Disk Service interop assembly, which no package registry serves.
using System;
using System.Runtime.Serialization;

namespace Microsoft.Storage.Vds
{
    /// <summary>
    /// A Virtual Disk Service call failed; ErrorCode is the VDS result code when the service gave one.
    /// </summary>
    [Serializable]
    public class VdsException : Exception
    {
        public VdsException()
        {
        }

        public VdsException(string message)
            : base(message)
        {
        }

        public VdsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public VdsException(string message, uint errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        protected VdsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public uint? ErrorCode { get; private set; }
    }
}
