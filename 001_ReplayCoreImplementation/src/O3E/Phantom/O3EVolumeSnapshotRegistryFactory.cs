/*
 * Builds a new volume snapshot registry on each call, pairing the per-call session, repository,
 * core id and metadata caching service with four services captured once at construction.
 */
namespace Replay.Core.Implementation.O3E.Phantom
{
	using System;

	using Replay.Core.Contracts.Agents;
	using Replay.Core.Contracts.Encryption;
	using Replay.Core.Contracts.Events;
	using Replay.Core.Contracts.O3E.Phantom;
	using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
	using Replay.Core.Contracts.Settings;
	using Replay.Common.O3E.Phantom.Contracts.Storage;

	public class O3EVolumeSnapshotRegistryFactory
		: IO3EVolumeSnapshotRegistryFactory
	{
		/// <summary>
		/// These four services are stored as given and shared by every registry this factory
		/// instance creates.
		/// </summary>
		readonly IEncryptionKeyService _encryptionKeyService;
		readonly IAgentsProvider _agentsProvider;
		readonly ICoreSettingsService _coreSettingsService;
		readonly IEventGenerator _eventGenerator;

		public O3EVolumeSnapshotRegistryFactory(
			IEncryptionKeyService encryptionKeyService,
			IAgentsProvider agentsProvider,
			ICoreSettingsService coreSettingsService,
			IEventGenerator eventGenerator)
		{
			_encryptionKeyService = encryptionKeyService;
			_agentsProvider = agentsProvider;
			_coreSettingsService = coreSettingsService;
			_eventGenerator = eventGenerator;
		}

		public IO3EVolumeSnapshotRegistry Create(
			IO3ESession session,
			IO3ERepository repository,
			Guid coreId,
			IO3EMetadataCachingService metadataCachingService,
			bool createStorageGroups = false)
		{
			// loadLight is always false here, so no registry from this factory is light-loaded;
			// createStorageGroups is passed through unchanged and defaults to false.
			return new O3EVolumeSnapshotRegistry(
				session,
				repository,
				coreId,
				_encryptionKeyService,
				_agentsProvider,
				metadataCachingService,
				_coreSettingsService,
				_eventGenerator,
				createStorageGroups,
				loadLight: false);
		}
	}
}
