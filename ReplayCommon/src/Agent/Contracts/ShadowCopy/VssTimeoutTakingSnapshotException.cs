/*
 * Timeout while the shadow copy service takes the snapshot; as its own VssException type, callers
 * can tell it apart from writer timeouts by type.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.ShadowCopy
{
    /// <summary>
    /// The Volume Shadow Copy Service did not take the snapshot in time.
    /// </summary>
    [Serializable]
    public class VssTimeoutTakingSnapshotException : VssException
    {
        public VssTimeoutTakingSnapshotException()
        {
        }

        public VssTimeoutTakingSnapshotException(string message)
            : base(message)
        {
        }

        public VssTimeoutTakingSnapshotException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor; it has no fields of its own, so all state comes from the
        /// base.
        /// </summary>
        protected VssTimeoutTakingSnapshotException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
