/*
 * Internal registry contract that gives snapshots access to shared infrastructure: low-level
 * configuration, metadata caching, the clones factory, and default and encrypted storage groups
 * and devices. It also opens data files, repairs incomplete snapshots and builds pipeline
 * parameters. Callers can drop and reinitialize the underlying storage while keeping loaded
 * snapshots. Snapshot descriptions can be read either from the cache or from O3E.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.O3E
{
	internal interface IO3EVolumeSnapshotRegistryInternal : IO3EVolumeSnapshotRegistry
	{
		O3ELowLevelConfiguration LowLevelConfiguration { get; }

		IO3EMetadataCachingService O3EMetadataCachingService { get; }

		IO3ESnapshotClonesFactory SnapshotClonesFactory { get; }

		IO3EStorageGroupInternal DefaultStorageGroup { get; }

		IO3EStorageGroupInternal EncryptedStorageGroup { get; }

		IO3EDeviceInternal DefaultDevice { get; }

		IO3EDeviceInternal EncryptedDevice { get; }

		IO3EDataFile CreateOrOpenDataFile(IO3EDeviceInternal device, string fullPath, O3EContentType contentType);

		/// <summary>
		/// totalWorkCallback receives a uint, while progressCallback carries no value, so any
		/// progress measure comes from counting its calls.
		/// </summary>
		void FixIncompleteSnapshots(Action<uint> totalWorkCallback, Action progressCallback);

		/// <summary>
		/// loadKeys defaults to true; pass false to build parameters without loading keys.
		/// </summary>
		O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId, IO3EDevice device, bool loadKeys = true);

		IO3EDevice GetAgentRelatedDevice(Guid agentId);

		ulong CalculateVolumeSpecificationHash(string uniqueIdentifier);

		void DropUnderlyingStuffWithoutUnloadingSnapshots();

		/// <summary>
		/// Takes the IO3ESession to rebuild on without reloading snapshots, following
		/// DropUnderlyingStuffWithoutUnloadingSnapshots.
		/// </summary>
		void ReInitializeWithoutReloadingSnapshots(IO3ESession session);

		void DeleteAllSnapshotClonesForAgent(Guid agentId);

		bool IsDisposed { get; }

		void DropVolumeSnapshotsCache();

		void AddSnapshot(IO3EVolumeSnapshot snapshot);

		void DeleteSnapshot(IO3EVolumeSnapshot snapshot, VolumeImageHeader volumeImageHeader, VolumeImageHeaderLight volumeImageHeaderLight);

		IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromCache();

		IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromO3E();

		void OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationStateChangedEventArgs eventArgs);

		/// <summary>
		/// Pass true to allow disposing storage groups and devices if needed; the default false
		/// does not allow it.
		/// </summary>
		void VerifySnapshotsDirectoriesAvailability(bool disposeStorageGroupsAndDevicesIfNeeded = false);

		/// <summary>
		/// Returns a ConcurrentDictionary from uint keys to internal snapshots for one agent and
		/// volume, so callers may read and update it concurrently.
		/// </summary>
		ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal> GetAgentVolumeSnapshotsStorage(Guid agentId, Guid volumeId);

		void SetStorageGroupPassphrase(string storageGroupPassphrase);
	}
}
