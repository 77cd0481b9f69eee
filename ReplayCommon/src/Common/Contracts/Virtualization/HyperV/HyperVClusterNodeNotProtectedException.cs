using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A node of the Hyper-V cluster that can own the virtual machine is not protected, so its changes would be missed.
    /// </summary>
    [Serializable]
    public class HyperVClusterNodeNotProtectedException : Exception
    {
        public HyperVClusterNodeNotProtectedException()
        {
        }

        public HyperVClusterNodeNotProtectedException(string message)
            : base(message)
        {
        }

        public HyperVClusterNodeNotProtectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HyperVClusterNodeNotProtectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
