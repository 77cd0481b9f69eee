using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [Serializable]
    public class AgentIsOfflineException : Exception
    {
        public AgentIsOfflineException() { }

        public AgentIsOfflineException(string message) : base(message) { }

        public AgentIsOfflineException(string message, Exception innerException) : base(message, innerException) { }

        protected AgentIsOfflineException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
