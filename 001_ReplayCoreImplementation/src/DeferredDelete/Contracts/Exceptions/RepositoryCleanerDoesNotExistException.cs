namespace Replay.Core.Implementation.DeferredDelete.Contracts.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    /// <summary>
    /// The repository cleaner does not exist.
    /// </summary>
    [Serializable]
    public sealed class RepositoryCleanerDoesNotExistException : DeferredDeleteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCleanerDoesNotExistException"/> class.
        /// </summary>
        public RepositoryCleanerDoesNotExistException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCleanerDoesNotExistException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        public RepositoryCleanerDoesNotExistException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCleanerDoesNotExistException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public RepositoryCleanerDoesNotExistException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCleanerDoesNotExistException"/> class.
        /// </summary>
        /// <param name="info">
        /// Info.
        /// </param>
        /// <param name="context">
        /// Context.
        /// </param>
        private RepositoryCleanerDoesNotExistException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
