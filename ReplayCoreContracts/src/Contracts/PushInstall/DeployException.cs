/*
 * Exception for a failed agent deploy, providing the standard exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// Deploying the agent software to a remote machine failed.
    /// </summary>
    [Serializable]
    public class DeployException : Exception
    {
        public DeployException()
        {
        }

        public DeployException(string message)
            : base(message)
        {
        }

        public DeployException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// This serialization constructor is what lets the Serializable attribute rebuild the
        /// exception. It restores only base Exception state, since the class adds no fields.
        /// </summary>
        protected DeployException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
