/*
 * Builds O3EServer instances that share the session factory and repositories provider given to
 * this factory, while each call supplies its own configuration service and server configuration.
 * Creating a server saves its configuration and queries its state at once, through the O3EServer
 * constructor.
 */
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.ServerManagement
{
	public class O3EServerFactory : IO3EServerFactory
	{
		private readonly IO3ESessionFactory _sessionFactory;
		private readonly IRepositoriesProvider _repositoriesProvider;

		public O3EServerFactory(IO3ESessionFactory sessionFactory, IRepositoriesProvider repositoriesProvider)
		{
			_sessionFactory = sessionFactory;
			_repositoriesProvider = repositoriesProvider;
		}

		public IO3EServer Create(IConfigurationService configurationService, O3EServerConfiguration configuration)
		{
			var server = new O3EServer(configurationService, configuration, _repositoriesProvider, _sessionFactory);
			return server;
		}
	}
}
