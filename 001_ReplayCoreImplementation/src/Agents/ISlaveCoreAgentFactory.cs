/*
 * Creates a slave core agent implementation from an existing agent.
 */
namespace Replay.Core.Implementation.Agents
{
    using Replay.Core.Contracts.Agents;

    public interface ISlaveCoreAgentFactory
    {
        ISlaveCoreAgentImplementation Create(IAgent agent);
    }
}
