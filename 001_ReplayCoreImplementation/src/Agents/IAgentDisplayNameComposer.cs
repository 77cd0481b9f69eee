/*
 * Builds a display name for a replicated agent from its id, its name and its core name.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;

    public interface IAgentDisplayNameComposer
    {
        string ComposeReplicatedAgentDisplayName(Guid replicatedAgentId, string replicatedAgentName, string replicatedCoreName);
    }
}
