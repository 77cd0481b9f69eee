using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment
{
    /// <summary>
    /// A deploy of an exported machine to the cloud failed; the inner exception tells why.
    /// </summary>
    [Serializable]
    public class CloudVirtualMachineDeploymentException : Exception
    {
        public CloudVirtualMachineDeploymentException()
        {
        }

        public CloudVirtualMachineDeploymentException(string message)
            : base(message)
        {
        }

        public CloudVirtualMachineDeploymentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CloudVirtualMachineDeploymentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
