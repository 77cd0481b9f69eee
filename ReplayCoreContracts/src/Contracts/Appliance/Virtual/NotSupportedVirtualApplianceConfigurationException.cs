using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Virtual
{
    /// <summary>
    /// The Core runs as a virtual appliance on a hypervisor that virtual appliances do not support
    /// (neither Hyper-V nor ESXi).
    /// </summary>
    [Serializable]
    public class NotSupportedVirtualApplianceConfigurationException : Exception
    {
        public NotSupportedVirtualApplianceConfigurationException()
            : base("The virtual appliance runs on a hypervisor that is not supported.")
        {
        }

        public NotSupportedVirtualApplianceConfigurationException(string message)
            : base(message)
        {
        }

        public NotSupportedVirtualApplianceConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NotSupportedVirtualApplianceConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
