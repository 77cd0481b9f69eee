/*
 * Per-agent switch, serialized as agentNightlyJobSetting, telling whether nightly jobs are enabled
 * for the agent AgentId.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [DataContract(Name = "agentNightlyJobSetting", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentNightlyJobSetting
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }
    }
}
