namespace Replay.Core.Implementation.ReplayEngine
{
    using System.Threading;
    using Common.Contracts.Sockets;
    using Replay.Common.Ioc;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Sspi;
    using Replay.Core.Implementation.Repositories;

    /// <summary>
    /// Creates the handler that serves one Replay Engine connection. All handlers share one mount
    /// registry, so connections that mount the same volume image share the mount.
    /// </summary>
    public class ReplayEngineSocketConnectionHandlerFactory : ISocketConnectionHandlerFactory
    {
        private readonly IBufferService _bufferService;
        private readonly ISharedMountRegistry _mountRegistry;
        private readonly IRepositoryStateChecker _repositoryStateChecker;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly ISspiFactory _sspiFactory;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IAgentsProvider _agentsProvider;

        public ReplayEngineSocketConnectionHandlerFactory(
            IBufferService bufferService,
            IRepositoryStateChecker repositoryStateChecker,
            IRecoveryPointsProvider recoveryPointsProvider,
            ISspiFactory sspiFactory,
            IBackgroundJobsProvider backgroundJobsProvider,
            IAgentsProvider agentsProvider)
        {
            _bufferService = bufferService;
            _mountRegistry = new SharedMountRegistry();
            _repositoryStateChecker = repositoryStateChecker;
            _recoveryPointsProvider = recoveryPointsProvider;
            _sspiFactory = sspiFactory;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentsProvider = agentsProvider;
        }

        public ISocketConnectionHandler HandleConnection(CancellationToken cancellationToken, ISocket socket)
        {
            var handler = new ReplayEngineSocketConnectionHandler(_bufferService, cancellationToken, socket, _mountRegistry)
            {
                RepositoryStateChecker = _repositoryStateChecker,
                RecoveryPointsProvider = _recoveryPointsProvider,
                SspiFactory = _sspiFactory,
                BackgroundJobsProvider = _backgroundJobsProvider,
                // The service is created with this factory, so it is looked up only when a client
                // connects.
                ReplayEngineService = Container.Current.Resolve<IReplayEngineServiceInternal>(),
                AgentsProvider = _agentsProvider
            };

            // The handler serves the connection on its own thread from here: authentication first, then requests.
            handler.StartHandlingConnection();

            return handler;
        }
    }
}
