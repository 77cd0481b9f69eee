using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.ServiceHost.Contracts.Configuration;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Agents.Groups
{
    /// <summary> Represents a factory for <see cref="IAgentsGroup"/></summary>
    public interface IAgentsGroupFactory
    {
        /// <summary> Creates <see cref="IAgentsGroup"/>. </summary>
        /// <param name="configurationService"> The configuration service. </param>
        /// <param name="name"> The group's name. </param>
        /// <param name="agentIds">The agent ids that belong to the group.</param>
        /// <returns> A new <see cref="IAgentsGroup"/>. </returns>
        IAgentsGroup Create(IConfigurationService configurationService, string name, GuidCollection agentIds);

        /// <summary> Opens the group, generating the correct sub type. </summary>
        /// <param name="configurationService"> The configuration service. </param>
        /// <param name="groupId"> The group id. </param>
        /// <returns> The group. </returns>
        IAgentsGroup Open(IConfigurationService configurationService, Guid groupId);

        /// <summary> Gets the static groups. </summary>
        /// <param name="configurationService"> The configuration service. </param>
        /// <returns> The static groups. </returns>
        IEnumerable<IAgentsGroup> GetStaticGroups(IConfigurationService configurationService);

        /// <summary> Creates an agents group. </summary>
        /// <param name="groupsConfigurationService"> The groups configuration service. </param>
        /// <param name="agentsProvider"> The agents provider. </param>
        /// <param name="groupName"> The group name. </param>
        /// <param name="groupId"> Identifier for the group. </param>
        /// <param name="agentsGroupType"> The agents group type. </param>
        /// <param name="agentIds"> The agent ids that belong to the group. </param>
        /// <returns> The new agents group. </returns>
        IAgentsGroup Create(IConfigurationService groupsConfigurationService, IAgentsProvider agentsProvider, string groupName, Guid groupId, AgentsGroupType agentsGroupType, GuidCollection agentIds = null);
    }
}
