using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// A standby virtual machine could not get one more network adapter (its hypervisor allows no more).
    /// </summary>
    [Serializable]
    public class UnableToCreateVirtualNetworkAdapterException : Exception
    {
        public UnableToCreateVirtualNetworkAdapterException()
        {
        }

        public UnableToCreateVirtualNetworkAdapterException(string message)
            : base(message)
        {
        }

        public UnableToCreateVirtualNetworkAdapterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UnableToCreateVirtualNetworkAdapterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
