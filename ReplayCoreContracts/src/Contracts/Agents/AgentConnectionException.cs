using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [Serializable]
    public class AgentConnectionException : Exception
    {
        public AgentConnectionException() { }

        public AgentConnectionException(string message) : base(message) { }

        public AgentConnectionException(string message, Exception innerException) : base(message, innerException) { }

        protected AgentConnectionException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
