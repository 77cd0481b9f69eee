/*
 * Serializable list of agent export setups, which serializes each item under the name
 * "agentExportConfiguration".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    [CollectionDataContract(Name = "agentExportConfigurations", ItemName = "agentExportConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentExportConfigurationCollection : List<AgentExportConfiguration>
    {
        public AgentExportConfigurationCollection()
        {
        }

        /// <summary>
        /// Copies the given items into a new list, so later changes to the source do not reach this
        /// collection.
        /// </summary>
        public AgentExportConfigurationCollection(IEnumerable<AgentExportConfiguration> configurations)
            : base(configurations)
        {
        }
    }
}
