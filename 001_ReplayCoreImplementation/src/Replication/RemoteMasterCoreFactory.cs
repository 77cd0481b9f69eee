/*
 * Builds remote master cores: the thumbprint overload wraps the value in a configuration and
 * delegates to the configuration overload, which constructs the core and has the injector
 * initialize it before returning it. The one injector supplied to the constructor is reused for
 * every core created.
 */
namespace Replay.Core.Implementation.Replication
{
    using System.Diagnostics.CodeAnalysis;

    using Core.Contracts.Replication;
    using Core.Contracts.Utilities;

    public class RemoteMasterCoreFactory : IRemoteMasterCoreFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public RemoteMasterCoreFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public IRemoteMasterCore Create(string certificateThumbprint)
        {
            // Only the client certificate thumbprint is set, so every other configuration property
            // keeps its default.
            var configuration = new RemoteMasterCoreConfiguration
            {
                ClientCertificateThumbprint = certificateThumbprint
            };

            return Create(configuration);
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Incorrect rule")]
        public IRemoteMasterCore Create(RemoteMasterCoreConfiguration remoteMasterCoreConfiguration)
        {
            var core = new RemoteMasterCore(remoteMasterCoreConfiguration);
            // Injection runs before the core is returned, so callers never see an uninitialized
            // instance; the core is handed over undisposed, leaving disposal to the caller.
            _dependencyInjector.InitializeObject(core);

            return core;
        }
    }
}
