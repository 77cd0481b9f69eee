/*
 * Carries the settings of one nightly job: its id, whether it is on, and the per-agent settings
 * that HasAgentsSettings flags.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [DataContract(Name = "nightlyJobSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobSettings
    {
        public NightlyJobSettings()
        {
            // A new object never holds null here. The data contract serializer skips constructors,
            // though, so after deserializing without an agents element Agents is null.
            Agents = new List<AgentNightlyJobSetting>();
        }

        [DataMember(Name = "id")]
        public NightlyJobId Id { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "hasAgentsSettings")]
        public bool HasAgentsSettings { get; set; }

        [DataMember(Name = "agents")]
        public List<AgentNightlyJobSetting> Agents { get; set; }
    }
}
