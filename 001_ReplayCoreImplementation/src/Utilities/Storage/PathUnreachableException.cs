/*
 * Thrown when a storage path cannot be reached or lacks requested write access. It carries a
 * localized message and, optionally, the underlying cause.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System;
    using System.Runtime.Serialization;

    using Replay.Common.Contracts;

    #endregion

    [Serializable]
    public class PathUnreachableException : ReplayException {
        #region Constructor(s) ...

        public PathUnreachableException() {
            
        }

        public PathUnreachableException(string message) : base(message) {
            
        }

        public PathUnreachableException(string message, Exception innerException) : base(message, innerException) {
            
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, as a [Serializable] exception needs in
        /// order to be deserialized.
        /// </summary>
        protected PathUnreachableException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }

        #endregion
    }
}
