using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// The same volume was found more than once on the virtual disks of a virtual machine.
    /// </summary>
    [Serializable]
    public class VddkVolumeDuplicatesException : Exception
    {
        public VddkVolumeDuplicatesException()
        {
        }

        public VddkVolumeDuplicatesException(string message)
            : base(message)
        {
        }

        public VddkVolumeDuplicatesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkVolumeDuplicatesException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
