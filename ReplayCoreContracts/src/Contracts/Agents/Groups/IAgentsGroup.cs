/*
 * Read-only view of an agent group: id, name, kind and member agent ids as IEnumerable<Guid>, with
 * no setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents.Groups
{
    public interface IAgentsGroup
    {
        Guid Id { get; }
        string Name { get; }
        AgentsGroupType Type { get; }
        IEnumerable<Guid> AgentIds { get; }
    }
}
