/*
 * Service contract for agent groups: it exposes the group store, creates a backup group from a
 * caller-chosen id and name, and removes any group.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents.Groups
{
    public interface IAgentsGroupsService
    {
        IAgentsGroupsStorage GroupsStorage { get; }
        IAgentsGroup AddBackupGroup(Guid groupId, string groupName);
        void RemoveGroup(IAgentsGroup group);
    }
}
