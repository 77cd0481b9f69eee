/*
 * An exception type for agent relocation failures, derived from ReplayException. Each of its four
 * constructors only passes its arguments to the base, and the protected one is the one used when
 * an instance is deserialized.
 */
namespace Replay.Core.Implementation.O3E.Relocating
{
    using System;
    using System.Runtime.Serialization;

    using Replay.Common.Contracts;

    [Serializable]
    public class AgentRelocationException : ReplayException
    {
        public AgentRelocationException()
        {
        }

        public AgentRelocationException(string message) : base(message)
        {
        }

        public AgentRelocationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected AgentRelocationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
