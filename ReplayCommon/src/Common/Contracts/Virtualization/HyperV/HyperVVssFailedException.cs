using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The VSS snapshot on the Hyper-V host failed; the host agent sends it as the warning of a snapshot it took without VSS.
    /// </summary>
    [Serializable]
    public class HyperVVssFailedException : Exception
    {
        public HyperVVssFailedException()
        {
        }

        public HyperVVssFailedException(string message)
            : base(message)
        {
        }

        public HyperVVssFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HyperVVssFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
