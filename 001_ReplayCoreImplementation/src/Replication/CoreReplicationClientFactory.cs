/*
 * Builds core replication clients for a given URI, with or without credentials, and passes each
 * new client through the dependency injector's InitializeObject before handing it back.
 */
using System;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Implementation.Replication
{
    public class CoreReplicationClientFactory : ICoreReplicationClientFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public CoreReplicationClientFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public ICoreReplicationClient Create(Uri uri)
        {
            return Initialize(new CoreReplicationClient(uri));
        }

        public ICoreReplicationClient Create(Uri uri, BaseCredentials credentials)
        {
            return Initialize(new CoreReplicationClient(uri, credentials));
        }

        /// <summary>
        /// Both Create overloads go through here, so every client returned has been through
        /// InitializeObject.
        /// </summary>
        private ICoreReplicationClient Initialize(ICoreReplicationClient coreReplicationClient)
        {
            _dependencyInjector.InitializeObject(coreReplicationClient);

            return coreReplicationClient;
        }
    }
}
