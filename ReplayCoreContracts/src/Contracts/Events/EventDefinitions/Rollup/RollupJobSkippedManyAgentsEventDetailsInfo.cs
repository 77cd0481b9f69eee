using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RollupJobSkippedManyAgentsEventDetailsInfo : EventDetailsInfo
    {
        public RollupJobSkippedManyAgentsEventDetailsInfo()
        {
        }

        /// <summary>
        /// Details naming the agents the rollup skipped, separated by commas.
        /// </summary>
        public RollupJobSkippedManyAgentsEventDetailsInfo(string agentDisplayNames)
        {
            AgentDisplayName = agentDisplayNames;
        }
    }
}
