/*
 * A Serializable exception raised when the target virtual machine is running; it holds no state of
 * its own, so each constructor only forwards to ReplayException.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The target virtual machine is running, so it can't be written to.
    /// </summary>
    [Serializable]
    public class VirtualMachineIsOnlineException : ReplayException
    {
        public VirtualMachineIsOnlineException()
        {
        }

        public VirtualMachineIsOnlineException(string message)
            : base(message)
        {
        }

        public VirtualMachineIsOnlineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed to rebuild the exception when it is deserialized.
        /// </summary>
        protected VirtualMachineIsOnlineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
