/*
 * Timeout while the shadow copy service lists its writers; as a VssException, a handler for that
 * base also catches it unless a more specific catch comes first.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.ShadowCopy
{
    /// <summary>
    /// The Volume Shadow Copy Service did not list its writers in time.
    /// </summary>
    [Serializable]
    public class VssTimeoutGettingVssWritersException : VssException
    {
        public VssTimeoutGettingVssWritersException()
        {
        }

        public VssTimeoutGettingVssWritersException(string message)
            : base(message)
        {
        }

        public VssTimeoutGettingVssWritersException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed for serialization round trips; it has no fields of its own, so the base restores
        /// everything.
        /// </summary>
        protected VssTimeoutGettingVssWritersException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
