/*
 * Builds deploy executors for push installation from the dependencies handed to its constructor.
 * Each call to Create passes them to a new Windows or Linux executor. The Windows executor
 * receives all eight dependencies. The Linux one receives only the push install, agents, agent
 * client factory and white labeling services.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Hosting;

namespace Replay.Core.Implementation.PushInstall
{
	public class DeployExecutorFactory : IDeployExecutorFactory
	{
		/// <summary>
		/// Only the Windows executor uses this field, and likewise the network mapper, service host
		/// and localization service.
		/// </summary>
		private readonly IWmiWrapperFactory _wmiWrapperFactory;
		private readonly INetworkShareMapper _networkMapper;
		private readonly IServiceHost _serviceHost;
		private readonly IPushInstallService _pushInstallService;
		private readonly ILocalizationService _localizationService;
		private readonly IAgentsService _agentsService;
		private readonly IAgentClientFactory _agentClientFactory;
		private readonly IWhiteLabelingService _whiteLabelingService;

		public DeployExecutorFactory(
			IWmiWrapperFactory wmiWrapperFactory,
			INetworkShareMapper networkMapper,
			IServiceHost serviceHost,
			IPushInstallService pushInstallService,
			ILocalizationService localizationService,
			IAgentsService agentsService,
			IAgentClientFactory agentClientFactory,
			IWhiteLabelingService whiteLabelingService)
		{
			_wmiWrapperFactory = wmiWrapperFactory;
			_networkMapper = networkMapper;
			_serviceHost = serviceHost;
			_pushInstallService = pushInstallService;
			_localizationService = localizationService;
			_agentsService = agentsService;
			_agentClientFactory = agentClientFactory;
			_whiteLabelingService = whiteLabelingService;
		}

		/// <summary>
		/// Returns a new executor on each call and caches none, so several executors share the same
		/// injected services; passing false yields the Linux executor.
		/// </summary>
		public IDeployExecutor Create(bool isWindows)
		{
			if (isWindows)
				return new DeployExecutorWindows(
					_wmiWrapperFactory,
					_networkMapper,
					_serviceHost,
					_pushInstallService,
					_localizationService,
					_agentsService,
					_agentClientFactory,
					_whiteLabelingService);

			return new DeployExecutorLinux(
				_pushInstallService,
				_agentsService,
				_agentClientFactory,
				_whiteLabelingService);
		}

	}
}
