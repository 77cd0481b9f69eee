/*
 * Exception type for auto-update failures, offering the four usual exception constructors so it
 * can carry a message, wrap a cause and be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// An update could not be checked for or installed.
    /// </summary>
    [Serializable]
    public class AutoUpdateException : Exception
    {
        public AutoUpdateException()
        {
        }

        public AutoUpdateException(string message)
            : base(message)
        {
        }

        public AutoUpdateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from SerializationInfo when a serialized instance is read back,
        /// as a [Serializable] exception needs.
        /// </summary>
        protected AutoUpdateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
