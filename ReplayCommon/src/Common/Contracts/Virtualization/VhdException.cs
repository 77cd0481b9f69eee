using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A virtual hard disk file (VHD/VHDX, or the disk file of another hypervisor) could not be created, opened, read or written.
    /// </summary>
    [Serializable]
    public class VhdException : Exception
    {
        public VhdException()
        {
        }

        public VhdException(string message)
            : base(message)
        {
        }

        public VhdException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VhdException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
