/*
 * Creates a RemoteReplicatedSlaveAgent from a slave core and its agent status, and runs it through
 * the dependency injector's InitializeObject before returning it. Callers therefore get agents
 * that have already gone through that step instead of building them directly.
 */
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Replication
{
    public class RemoteReplicatedSlaveAgentFactory : IRemoteReplicatedSlaveAgentFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public RemoteReplicatedSlaveAgentFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public IRemoteReplicatedSlaveAgent Create(IRemoteSlaveCore slaveCore, RemoteCoreAgentInfoStatus status)
        {
            var remoteReplicatedSlaveAgent = new RemoteReplicatedSlaveAgent(slaveCore, status);
            _dependencyInjector.InitializeObject(remoteReplicatedSlaveAgent);

            return remoteReplicatedSlaveAgent;
        }
    }
}
