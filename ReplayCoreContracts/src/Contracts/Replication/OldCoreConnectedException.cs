using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The remote Core runs a version too old for the requested operation.
    /// </summary>
    [Serializable]
    public class OldCoreConnectedException : ReplicationException
    {
        public OldCoreConnectedException()
        {
        }

        public OldCoreConnectedException(string message)
            : base(message)
        {
        }

        public OldCoreConnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OldCoreConnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
