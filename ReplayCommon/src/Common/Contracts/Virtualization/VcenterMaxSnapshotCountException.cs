using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A snapshot could not be taken because the virtual machine has as many snapshots as vSphere allows.
    /// </summary>
    [Serializable]
    public class VcenterMaxSnapshotCountException : VcenterException
    {
        public VcenterMaxSnapshotCountException()
        {
        }

        public VcenterMaxSnapshotCountException(string message)
            : base(message)
        {
        }

        public VcenterMaxSnapshotCountException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VcenterMaxSnapshotCountException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
