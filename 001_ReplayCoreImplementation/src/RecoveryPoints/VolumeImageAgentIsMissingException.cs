/*
 * Exception type for a volume image that lacks its agent association, with the usual four
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// A volume image was to be built without the agent it belongs to.
    /// </summary>
    [Serializable]
    public class VolumeImageAgentIsMissingException : Exception
    {
        /// <summary>
        /// The parameterless form supplies a default message.
        /// </summary>
        public VolumeImageAgentIsMissingException()
            : base("The volume image has no agent association.")
        {
        }

        public VolumeImageAgentIsMissingException(string message)
            : base(message)
        {
        }

        public VolumeImageAgentIsMissingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that goes with the Serializable attribute, so the exception
        /// can be rebuilt from serialized data.
        /// </summary>
        protected VolumeImageAgentIsMissingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
