/*
 * A serializable exception with the usual four constructors, so it can carry a message and an
 * inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// A host agent is older than the version a Hyper-V operation needs.
    /// </summary>
    [Serializable]
    public class InvalidHyperVAgentVersionException : Exception
    {
        public InvalidHyperVAgentVersionException()
        {
        }

        public InvalidHyperVAgentVersionException(string message)
            : base(message)
        {
        }

        public InvalidHyperVAgentVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used by runtime serialization to rebuild the exception from its serialized data.
        /// </summary>
        protected InvalidHyperVAgentVersionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
