/*
 * Creates repository objects for this application. The services given to the constructor are
 * shared by every repository it builds. Configuration, configuration service, caching factory and
 * server vary per call. The core id is read from the application id service at each Create, so
 * each repository receives the value current at that moment.
 */
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E
{
	/// <summary>
	/// AA-specific repository factory
	/// </summary>
	public class O3ERepositoryFactory : IO3ERepositoryFactory
	{
		private readonly IApplicationIdService _applicationIdService;
		private readonly IO3EVolumeSnapshotRegistryFactory _volumeSnapshotRegistryFactory;
		private readonly IEventGenerator _eventGenerator;
		private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;

		public O3ERepositoryFactory(
			IApplicationIdService applicationIdService,
			IO3EVolumeSnapshotRegistryFactory volumeSnapshotRegistryFactory,
			IO3EVolumeSnapshotBuilderFactory volumeSnapshotBuilderFactory,
			IEventGenerator eventGenerator)
		{
			_applicationIdService = applicationIdService;
			_volumeSnapshotRegistryFactory = volumeSnapshotRegistryFactory;
			_eventGenerator = eventGenerator;
			_volumeSnapshotBuilderFactory = volumeSnapshotBuilderFactory;
		}

		/// <summary>
		/// Each call builds a new, separate O3ERepository; nothing is cached or reused between
		/// calls.
		/// </summary>
		public IO3ERepository Create(
			O3ERepositoryConfiguration configuration,
			IConfigurationService configurationService,
			IO3EMetadataCachingServiceFactory metadataCachingServiceFactory,
			IO3EServer server)
		{
			var repo = new O3ERepository(
				configuration,
				_applicationIdService.CoreId,
				_volumeSnapshotRegistryFactory,
				metadataCachingServiceFactory,
				configurationService,
				_eventGenerator,
				_volumeSnapshotBuilderFactory,
				server);

			return repo;
		}
	}
}
