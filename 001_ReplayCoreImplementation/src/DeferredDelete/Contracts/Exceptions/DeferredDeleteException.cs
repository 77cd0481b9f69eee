namespace Replay.Core.Implementation.DeferredDelete.Contracts.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    using Common.Contracts;

    /// <summary>
    /// The deferred delete exception.
    /// </summary>
    [Serializable]
    public abstract class DeferredDeleteException : ReplayException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeferredDeleteException"/> class.
        /// </summary>
        protected DeferredDeleteException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeferredDeleteException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        protected DeferredDeleteException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeferredDeleteException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        protected DeferredDeleteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeferredDeleteException"/> class.
        /// </summary>
        /// <param name="info">
        /// Info.
        /// </param>
        /// <param name="context">
        /// Context.
        /// </param>
        protected DeferredDeleteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
