/*
 * Base type for Volume Shadow Copy Service errors; the two timeout exceptions derive from it, so
 * catching it also catches them.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.ShadowCopy
{
    /// <summary>
    /// The Volume Shadow Copy Service reported an error.
    /// </summary>
    [Serializable]
    public class VssException : Exception
    {
        public VssException()
        {
        }

        public VssException(string message)
            : base(message)
        {
        }

        public VssException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception on deserialization; it has no fields of its own, so the base
        /// restores all state.
        /// </summary>
        protected VssException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
