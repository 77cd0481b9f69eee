using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// Adds a machine known only by its recovery points (no pairing, no metadata), for example one
    /// found in a repository that is loaded or restored.
    /// </summary>
    [DataContract(Name = "addRecoveryPointsAgentRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddRecoveryPointsAgentRequest : AddAgentRequest
    {
        [DataMember(Name = "agentRecoveryPointsInfo")]
        public AgentRecoveryPointsInfo AgentRecoveryPointsInfo { get; set; }
    }
}
