using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [Serializable]
    public class AgentConversionException : Exception
    {
        public AgentConversionException() { }

        public AgentConversionException(string message) : base(message) { }

        public AgentConversionException(string message, Exception innerException) : base(message, innerException) { }

        protected AgentConversionException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
