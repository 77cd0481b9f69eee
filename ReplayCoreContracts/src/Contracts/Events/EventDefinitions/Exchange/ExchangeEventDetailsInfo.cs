using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Exchange
{
    /// <summary>
    /// The details of an event about the Exchange settings or checks of a machine.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ExchangeEventDetailsInfo : EventDetailsInfo
    {
        public ExchangeEventDetailsInfo()
        {
        }

        public ExchangeEventDetailsInfo(Guid agentId)
        {
            AgentIds = new AgentIdsCollection { agentId };
        }
    }
}
