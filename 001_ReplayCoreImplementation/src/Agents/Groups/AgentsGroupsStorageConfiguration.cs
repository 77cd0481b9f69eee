/*
 * Serialized form of the "AgentsGroups" section, whose group list the storage reads, edits and
 * rewrites whole.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Agents.Groups
{
    [DataContract(Name = "agentsGroupsStorageConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentsGroupsStorageConfiguration
    {
        public AgentsGroupsStorageConfiguration()
        {
            // Built in code, it starts with no groups rather than null.
            Groups = new List<AgentsGroupConfiguration>();
        }

        [DataMember(Name = "groups")]
        public List<AgentsGroupConfiguration> Groups { get; set; }
    }
}
