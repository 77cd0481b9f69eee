using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts
{
    /// <summary>
    /// The base of the product's own exceptions: a message meant for the user, and whether it is
    /// important enough to be shown as it is (rather than under a general failure).
    /// </summary>
    [Serializable]
    public class ReplayException : Exception
    {
        private const string IsImportantName = "IsImportant";

        public ReplayException()
        {
        }

        public ReplayException(string message)
            : base(message)
        {
        }

        public ReplayException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ReplayException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            IsImportant = info.GetBoolean(IsImportantName);
        }

        /// <summary>
        /// Set when the message must reach the user as it is.
        /// </summary>
        public bool IsImportant { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(IsImportantName, IsImportant);
        }
    }
}
