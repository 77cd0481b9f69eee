/*
 * Runs diagnostics for a protected agent chosen by a string id. The id is parsed, the protected
 * agent's client is looked up, and the client then either streams its log into the caller's stream
 * or restarts its service.
 */
using System;
using System.IO;

using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    public class AgentDiagnosticsService : IAgentDiagnosticsService
    {
        private readonly IAgentsProvider _agentsProvider;

        public AgentDiagnosticsService(IAgentsProvider agentsProvider)
        {
            _agentsProvider = agentsProvider;
        }

        public void GetLog(string agentId, Stream responseStream)
        {
            IAgentClient agentClient = GetAgentClient(agentId);

            // The agent's log stream is disposed after copying; responseStream stays open and
            // belongs to the caller.
            using (var stream = agentClient.GetLog())
            {
                stream.CopyTo(responseStream);
            }
        }

        public void RestartService(string agentId)
        {
            IAgentClient agentClient = GetAgentClient(agentId);
            agentClient.RestartService();
        }

        private IAgentClient GetAgentClient(string agentId)
        {
            // Guid.Parse throws a FormatException when the id is not a valid GUID.
            var protectedAgentId = Guid.Parse(agentId);
            var protectedAgent = _agentsProvider.ProtectedAgents[protectedAgentId];
            var agentClient = protectedAgent.GetAgentClient();
            return agentClient;
        }
    }
}
