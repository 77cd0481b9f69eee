/*
 * Serializable kinds of agent group, used by AgentsGroupInfo.Type and IAgentsGroup.Type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents.Groups
{
    /// <summary>
    /// Members take implicit values 0 to 3 in declaration order (Custom 0, Backup 3); EnumMember
    /// serializes them by name, so renaming one changes the wire format.
    /// </summary>
    [DataContract(Name = "agentsGroupType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AgentsGroupType
    {
        [EnumMember]
        Custom,

        [EnumMember]
        Repository,

        [EnumMember]
        Cloud,

        [EnumMember]
        Backup
    }
}
