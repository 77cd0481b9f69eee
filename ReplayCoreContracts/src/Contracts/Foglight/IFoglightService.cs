using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Foglight
{
    public interface IFoglightService
    {
        string GetUrlForAgent(Guid agentId);
        string GetUrlForAgent(IAgent agent);
    }
}
