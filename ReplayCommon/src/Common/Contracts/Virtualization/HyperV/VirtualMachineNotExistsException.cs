/*
 * Exception for a virtual machine that is missing from its Hyper-V host; each constructor only
 * hands its message and inner exception to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The virtual machine is not (or no longer) on its Hyper-V host.
    /// </summary>
    [Serializable]
    public class VirtualMachineNotExistsException : Exception
    {
        public VirtualMachineNotExistsException()
        {
        }

        public VirtualMachineNotExistsException(string message)
            : base(message)
        {
        }

        public VirtualMachineNotExistsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the runtime rebuild the exception from serialized data, which Serializable
        /// exceptions need to cross process boundaries.
        /// </summary>
        protected VirtualMachineNotExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
