/*
 * Declares two contracts for the snapshot layer: a raw reader extended with index lookup, and an
 * internal registry that widens the public registry with storage groups, devices, metadata
 * caching, pipeline parameters and snapshot bookkeeping. The registry pairs a default storage
 * group and device with encrypted ones. Several of its members take a device, or an agent and
 * volume pair, to choose where data lives. Both interfaces extend IDisposable, and the registry
 * also exposes IsDisposed.
 */
namespace Replay.Core.Implementation.O3E.Phantom
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.Common.O3E.Phantom.Implementation.Internal;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.O3E.Phantom.Migration;
    using Replay.Core.Implementation.RecoveryPoints;

    public partial interface IO3EVolumeSnapshotRawReaderExtended : IO3EVolumeSnapshotRawReader, IDisposable
    {
        /// <summary>
        /// Takes a 64-bit start offset and a 32-bit count and returns 64-bit entries as a list.
        /// </summary>
        IList<ulong> GetIndexEntries(ulong offset, uint count);
    }

    internal interface IO3EVolumeSnapshotRegistryInternal : IO3EVolumeSnapshotRegistry, IDisposable
    {
        O3ELowLevelConfiguration LowLevelConfiguration { get; }

        IO3EMetadataCachingService O3EMetadataCachingService { get; }

        IO3EStorageGroupInternal DefaultStorageGroup { get; }

        IO3EStorageGroupInternal EncryptedStorageGroup { get; }

        IO3EDeviceInternal DefaultDevice { get; }

        IO3EDeviceInternal EncryptedDevice { get; }

        bool IsDisposed { get; }

        IO3EDataFile CreateOrOpenDataFile(IO3EDeviceInternal device, string fullPath);

        /// <summary>
        /// loadKeys defaults to true when omitted.
        /// </summary>
        O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId, IO3EDevice device, bool loadKeys = true);

        IO3EDevice GetAgentRelatedDevice(Guid agentId);

        ulong CalculateVolumeSpecificationHash(string uniqueIdentifier);

        void UnsafeDropUnderlyingStuffWithoutUnloadingSnapshots();

        void DropUnderlyingStuffWithoutUnloadingSnapshots();

        void ReInitializeWithoutReloadingSnapshots(IO3ESession session);

        void DropVolumeSnapshotsCache();

        void AddSnapshot(IO3EVolumeSnapshot snapshot);

        /// <summary>
        /// Takes one snapshot together with its full and light headers.
        /// </summary>
        void DeleteSnapshot(IO3EVolumeSnapshot snapshot, VolumeImageHeader volumeImageHeader, VolumeImageHeaderLight volumeImageHeaderLight);

        /// <summary>
        /// Range form of DeleteSnapshot: the single snapshot and two headers become three lists.
        /// </summary>
        void DeleteSnapshotsRange(IList<IO3EVolumeSnapshot> snapshots, IList<VolumeImageHeader> volumeImageHeaders, IList<VolumeImageHeaderLight> volumeImageHeadersLight);

        /// <summary>
        /// Returns the same element type as ReadSnapshotDescriptionsFromO3E, so callers can read
        /// from either source.
        /// </summary>
        IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromCache();

        IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromO3E();

        void OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationStateChangedEventArgs eventArgs);

        /// <summary>
        /// The flag defaults to false when omitted.
        /// </summary>
        void VerifySnapshotsDirectoriesAvailability(bool disposeStorageGroupsAndDevicesIfNeeded = false);

        /// <summary>
        /// Returns a ConcurrentDictionary keyed by uint for one agent and volume pair, so adds and
        /// lookups on it are thread-safe.
        /// </summary>
        ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal> GetAgentVolumeSnapshotsStorage(Guid agentId, Guid volumeId);

        void SetStorageGroupPassphrase(string storageGroupPassphrase);

        void ResolveIncompleteSnapshots(Guid agentId, Guid volumeId);

        void CreateTempUserMarkerFile(string name);

        void DeleteTempUserMarkerFile(string name);
    }
}
