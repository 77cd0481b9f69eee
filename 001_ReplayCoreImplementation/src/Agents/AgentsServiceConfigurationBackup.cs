using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// The settings of every known machine as the Core configuration backup keeps them. The four lists
    /// go together by index: entry i of each belongs to the machine AgentIdsCollection[i].
    /// </summary>
    [DataContract(Name = "agentsServiceConfigurationBackup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentsServiceConfigurationBackup
    {
        public AgentsServiceConfigurationBackup()
        {
            AgentProtectionSettingsCollection = new List<AgentProtectionSettings>();
            AgentProtectionConfigurationCollection = new List<AgentProtectionConfiguration>();
            AgentExportConfigurationCollection = new List<AgentExportConfiguration>();
            AgentIdsCollection = new List<Guid>();
        }

        [DataMember(Name = "agentProtectionSettingsCollection")]
        public List<AgentProtectionSettings> AgentProtectionSettingsCollection { get; set; }

        [DataMember(Name = "agentProtectionConfigurationCollection")]
        public List<AgentProtectionConfiguration> AgentProtectionConfigurationCollection { get; set; }

        [DataMember(Name = "agentExportConfigurationCollection")]
        public List<AgentExportConfiguration> AgentExportConfigurationCollection { get; set; }

        [DataMember(Name = "agentIdsCollection")]
        public List<Guid> AgentIdsCollection { get; set; }
    }
}
