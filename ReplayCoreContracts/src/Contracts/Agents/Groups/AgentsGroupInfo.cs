/*
 * Serializable group description carrying id, name, kind and member summaries; KnownType lets
 * BackupAgentsGroupInfo be sent wherever this base type is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents.Groups
{
    /// <summary>
    /// A group of machines, as the management API shows it.
    /// </summary>
    [DataContract(Name = "agentsGroupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(BackupAgentsGroupInfo))]
    public class AgentsGroupInfo
    {
        /// <summary>
        /// A new instance starts with an empty Agents collection, not null; a DataContract
        /// serializer does not run this constructor, so after deserialization Agents is null if the
        /// payload omits it.
        /// </summary>
        public AgentsGroupInfo()
        {
            Agents = new AgentInfoSummaryCollection();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public AgentsGroupType Type { get; set; }

        [DataMember(Name = "agents")]
        public AgentInfoSummaryCollection Agents { get; set; }
    }
}
