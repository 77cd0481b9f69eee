using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The Hyper-V host cannot read the configuration of the virtual machine (the host agent reports it inside a server error).
    /// </summary>
    [Serializable]
    public class VirtualMachineCorruptedException : Exception
    {
        public VirtualMachineCorruptedException()
        {
        }

        public VirtualMachineCorruptedException(string message)
            : base(message)
        {
        }

        public VirtualMachineCorruptedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VirtualMachineCorruptedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
