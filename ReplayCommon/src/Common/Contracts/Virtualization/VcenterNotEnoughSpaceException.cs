using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A datastore of the server has too little free space for what is to be written to it (an export, a snapshot).
    /// </summary>
    [Serializable]
    public class VcenterNotEnoughSpaceException : VcenterException
    {
        public VcenterNotEnoughSpaceException()
        {
        }

        public VcenterNotEnoughSpaceException(string message)
            : base(message)
        {
        }

        public VcenterNotEnoughSpaceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VcenterNotEnoughSpaceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
