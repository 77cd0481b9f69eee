// Stand-in for the agent software's generated REST client library: the factory of the clients of one agent's
// management services. No agent software can be reached here, so every client it makes fails its calls.
using System;

namespace Replay.Agent.Client
{
    public class AgentClientFactory : IAgentClientFactory
    {
        public IAgentClient Create(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            return new UnreachableAgentClient(uri);
        }
    }
}
