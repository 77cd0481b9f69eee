namespace Replay.Core.Implementation.O3E.Phantom.ServerManagement
{
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// O3E server factory.
    /// </summary>
    public class O3EServerFactory : IO3EServerFactory
    {
        /// <summary>
        /// These dependencies are shared by every server this factory creates. Only the
        /// configuration service and the configuration vary per call.
        /// </summary>
        private readonly IO3EBackEndSettingsServiceFactory _settingsServiceFactory;
        private readonly IO3ESessionFactory _sessionFactory;
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="O3EServerFactory"/> class.
        /// </summary>
        /// <param name="settingsServiceFactory">Factory for server settings service.</param>
        /// <param name="sessionFactory">O3e server session factory.</param>
        /// <param name="repositoriesProvider">Repository provider for this server.</param>
        public O3EServerFactory(IO3EBackEndSettingsServiceFactory settingsServiceFactory, IO3ESessionFactory sessionFactory, IRepositoriesProvider repositoriesProvider)
        {
            _settingsServiceFactory = settingsServiceFactory;
            _sessionFactory = sessionFactory;
            _repositoriesProvider = repositoriesProvider;
        }

        /// <summary>
        /// Create an instance of O3E server.
        /// </summary>
        /// <param name="configurationService">Configuration service to use.</param>
        /// <param name="configuration">Configuration for server to create.</param>
        /// <returns>An instance of O3E server.</returns>
        public IO3EServer Create(IConfigurationService configurationService, Replay.Common.O3E.Phantom.Contracts.O3EServerConfiguration configuration)
        {
            // Each call builds a new server and runs its constructor, which writes the
            // configuration through the given configuration service and tries to create a service
            // manager. Closing the session and disposal are left to the caller.
            var server = new O3EServer(configurationService, _settingsServiceFactory, configuration, _repositoriesProvider, _sessionFactory);
            return server;
        }
    }
}
