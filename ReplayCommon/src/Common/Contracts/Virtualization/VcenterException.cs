using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The vSphere web service (ESXi or vCenter) reported a fault or could not be reached.
    /// </summary>
    [Serializable]
    public class VcenterException : Exception
    {
        public VcenterException()
        {
        }

        public VcenterException(string message)
            : base(message)
        {
        }

        public VcenterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VcenterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
