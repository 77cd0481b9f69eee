using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [Serializable]
    public class AgentPairingFailedException : Exception
    {
        public AgentPairingFailedException() { }

        public AgentPairingFailedException(string message) : base(message) { }

        public AgentPairingFailedException(string message, Exception innerException) : base(message, innerException) { }

        protected AgentPairingFailedException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
