/*
 * Builds remote replicated master agents from a master core and an agent status record, then
 * passes each new agent to the dependency injector before returning it.
 */
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Replication
{
   public class RemoteReplicatedMasterAgentFactory : IRemoteReplicatedMasterAgentFactory
   {
      private readonly IDependencyInjector _dependencyInjector;

      public RemoteReplicatedMasterAgentFactory( IDependencyInjector dependencyInjector )
      {
         _dependencyInjector = dependencyInjector;
      }

      public IRemoteReplicatedMasterAgent Create( IRemoteMasterCore masterCore, RemoteCoreAgentInfoStatus agentInfo )
      {
         var result = new RemoteReplicatedMasterAgent( masterCore, agentInfo );
         // This call comes before the return, so callers never get an agent that skipped the
         // injector step.
         _dependencyInjector.InitializeObject( result );
         return result;
      }
   }
}
