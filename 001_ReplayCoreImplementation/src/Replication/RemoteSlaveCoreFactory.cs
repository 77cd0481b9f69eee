/*
 * Builds remote slave cores. The URI overload packs its arguments into a configuration whose
 * pairing state starts as Pairing, then passes it to the configuration overload. That overload
 * constructs the core and runs it through the dependency injector before returning it.
 */
namespace Replay.Core.Implementation.Replication
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.Pairing;
    using Replay.Core.Contracts.Utilities;

    public class RemoteSlaveCoreFactory : IRemoteSlaveCoreFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public RemoteSlaveCoreFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public IRemoteSlaveCore Create(Uri uri, TimeSpan cacheLifetime, bool wasRequested)
        {
            // The nested initializer sets State on the PairingStatus object the configuration
            // already holds rather than assigning a new one.
            var remoteSlaveCoreConfiguration = new RemoteSlaveCoreConfiguration()
            {
                WasRequested = wasRequested,
                CacheLifetime = cacheLifetime,
                Uri = uri,
                PairingStatus = { State = ReplicationPairingState.Pairing }
            };
            return this.Create(remoteSlaveCoreConfiguration);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Incorrect rule")]
        public IRemoteSlaveCore Create(RemoteSlaveCoreConfiguration remoteSlaveCoreConfiguration)
        {
            var target = new RemoteSlaveCore(remoteSlaveCoreConfiguration);
            // Dependencies are supplied after the constructor runs, so callers receive the core
            // only once this initialization has finished.
            this._dependencyInjector.InitializeObject(target);
            return target;
        }
    }
}
