/*
 * Represents a backup repository kept on a remote O3E server, mapping the base repository contract
 * onto a volume snapshot registry reached through the server's shared session. Mount builds the
 * registry and a metadata caching service through InitializeSession. Unmount, Delete and Dispose
 * tear them down through CloseSession. The drop and reinitialize pair swaps only the native
 * connection and keeps the loaded registry. Many operations are gated on Status, and status
 * changes reported through RepositoryStatusChanged create or delete an online marker file on the
 * server. Statistics come from the default device and from the default and encrypted storage
 * groups, and also drive a throttled low-free-space event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Stores snapshots through VolumeSnapshotRegistry. That registry is null until
    /// InitializeSession or ReinitializeAllNativeConnectionsInternal creates it, and null again
    /// after CloseSession, so Status Up is the usual precondition for relying on it.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Each my class will have this warning!")]
    public class O3ERepository : RepositoryBase<O3ERepositoryStatistics, O3ERepositoryConfiguration>,
        IO3ERepositoryInternal
    {
        #region constants

        /// <summary>
        /// Returned to the base class as StatisticsRefreshSeconds, which decides how the 120
        /// seconds are used.
        /// </summary>
        private const int StatisticsRefreshSecondsValue = 120;
        /// <summary>
        /// Measured in hours by CheckRepositoryFreeSpace: low-space events are spaced at least one
        /// hour apart.
        /// </summary>
        private const int MinimalWarningRefreshTime = 1;

        #endregion //constants

        #region static fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Payload that VerifyConnectionAlive writes into its throwaway health-check file to show
        /// that the server accepts writes.
        /// </summary>
        private static readonly byte[] TestFileData = System.Text.Encoding.ASCII.GetBytes("woodpecker");

        #endregion //static fields

        #region constructors

        /// <summary>
        /// Stores the dependencies and creates a metadata caching service at once, but leaves
        /// VolumeSnapshotRegistry null until Mount. Subscribing RepositoryStatusChangedHandler here
        /// is what later turns changes to Up or Deleting into online-marker updates; Dispose
        /// removes the subscription.
        /// </summary>
        public O3ERepository(O3ERepositoryConfiguration configuration, Guid coreId,
            IO3EVolumeSnapshotRegistryFactory volumeSnapshotRegistryFactory,
            IO3EMetadataCachingServiceFactory metadataCachingServiceFactory, IConfigurationService configurationService,
            Contracts.Events.IEventGenerator eventGenerator, IO3EVolumeSnapshotBuilderFactory volumeSnapshotBuilderFactory,
            IO3EServer server)
            : base(eventGenerator, configurationService, configuration)
        {
            _coreId = coreId;
            _volumeSnapshotRegistryFactory = volumeSnapshotRegistryFactory;
            _metadataCachingServiceFactory = metadataCachingServiceFactory;
            _volumeSnapshotBuilderFactory = volumeSnapshotBuilderFactory;
            _server = server;
            MetadataCachingService = metadataCachingServiceFactory.Create(Configuration.Id.ToString(), Configuration.PathOnServer);
            RepositoryStatusChanged += RepositoryStatusChangedHandler;
        }

        #endregion

        #region IO3ERepositoryInternal Members

        /// <summary>
        /// Set by InitializeSession from a local machine registry value; null before the first
        /// mount or when that key is missing.
        /// </summary>
        public string RootFolderPath
        {
            get { return _rootFolderPath; }
        }


        public override string Name
        {
            get { return Configuration.DisplayName; }
        }

        public override Guid Id
        {
            get { return Configuration.Id; }
        }

        /// <summary>
        /// The setter saves the whole configuration immediately through UpdateConfiguration, so the
        /// flag survives restarts without a separate save.
        /// </summary>
        public bool CanLoadSnapshotsFromFastCache
        {
            get { return Configuration.CanLoadSnapshotsFromFastCache; }
            set
            {
                Configuration.CanLoadSnapshotsFromFastCache = value;
                UpdateConfiguration();
            }
        }

        /// <summary>
        /// Falls back to zero when no native statistics have been collected yet, because
        /// NativeStatisticsOrDefaults substitutes an empty statistics object.
        /// </summary>
        public override ulong TotalCapacity
        {
            get { return NativeStatisticsOrDefaults.PhysicalCapacity; }
        }

        /// <summary>
        /// Capacity minus used bytes of the latest native statistics, e.g. 1000 capacity and 250
        /// used gives 750; both values are zero before statistics exist.
        /// </summary>
        public override ulong TotalAvailable
        {
            get
            {
                var stats = NativeStatisticsOrDefaults;
                return stats.PhysicalCapacity - stats.PhysicallyUsed;
            }
        }

        /// <summary>
        /// Share of capacity still free, in percent: capacity 1000 and used 250 give 750/1000*100 =
        /// 75.0. A zero capacity, as in the default statistics, returns 0 instead of dividing by
        /// zero.
        /// </summary>
        public override double PercentFreeSpace
        {
            get
            {
                var stats = NativeStatisticsOrDefaults;
                return stats.PhysicalCapacity != 0
                    ? (((double)(stats.PhysicalCapacity - stats.PhysicallyUsed)) / stats.PhysicalCapacity) * 100
                    : 0;
            }
        }

        /// <summary>
        /// Mirror of PercentFreeSpace for used bytes: 250 of 1000 gives 25.0, and zero capacity
        /// gives 0.
        /// </summary>
        public override double PercentUsedSpace
        {
            get
            {
                var stats = NativeStatisticsOrDefaults;
                return stats.PhysicalCapacity != 0
                    ? (((double)stats.PhysicallyUsed) / stats.PhysicalCapacity) * 100
                    : 0;
            }
        }

        /// <summary>
        /// Savings ratios are filled only when the repository is maintained, Up and has ingested
        /// bytes; otherwise a fresh RepositoryStats with its default values is returned.
        /// </summary>
        public override RepositoryStats Statistics
        {
            get
            {
                var stats = new RepositoryStats();
                if (Maintained == false || Status != RepositoryStatus.Up)
                    return stats;
                var nativeStats = NativeStatisticsOrDefaults;
                if (nativeStats.BytesIngested > 0)
                {
                    // Each ratio is the plain average of the per-group savings percentages, scaled
                    // to a fraction: groups at 40 and 60 percent compression savings give
                    // (40+60)/2/100 = 0.5. A group that failed to report appears as a name-only
                    // entry from StorageGroupsInfoOrDefaults and still counts in the average.
                    stats.CompressionRatio = StorageGroupsInfoOrDefaults.Any()
                        ? StorageGroupsInfoOrDefaults.Average(x => x.CompressionSavings)/100.0
                        : 0;
                    stats.DeduplicationRatio = StorageGroupsInfoOrDefaults.Any()
                        ? StorageGroupsInfoOrDefaults.Average(x => x.DedupeSavings)/100.0
                        : 0;
                    stats.TotalSavingsRatio = StorageGroupsInfoOrDefaults.Any()
                        ? StorageGroupsInfoOrDefaults.Average(x => x.TotalSavings)/100.0
                        : 0;
                }
                return stats;
            }
        }


        public override RepositoryType RepositoryType
        {
            get { return RepositoryType.O3E; }
        }

        /// <summary>
        /// Comes from the shared server configuration, not from this repository's configuration.
        /// </summary>
        public O3ELibraryConfiguration LibraryConfiguration
        {
            get { return _server.Configuration.LibraryConfiguration; }
        }

        /// <summary>
        /// Cheap description that avoids native statistics and uses only configuration, status and
        /// server data. ProtectionMethod comes from ReadCoreSecurityInfo, which reads only while
        /// Up, so any other status reports CoreProtectionMethod.None.
        /// </summary>
        public O3ERepositoryInfo RepositoryInfoLight
        {
            get
            {
                var securityInfo = ReadCoreSecurityInfo();
                var encryptionScope = securityInfo != null ? securityInfo.CoreProtectionMethod : CoreProtectionMethod.None;
                var o3ERepositoryInfo = new O3ERepositoryInfo
                {
                    DisplayName = Configuration.DisplayName,
                    HostName = _server.Configuration.HostName,
                    LowLevelConfiguration = Configuration.LowLevelConfiguration,
                    RepositoryStatus = Status,
                    IsRepositoryFrozen = IsFrozen,
                    ProtectionMethod = encryptionScope,
                    VersionInfo = ServerVersionInfo,
                    Id = Id,
                    ServerId = Configuration.ServerId,
                    MaxConcurrentOperations = Configuration.MaxConcurrentOperations,
                    PathOnServer = Configuration.PathOnServer,
                    Comment = Configuration.Comment,
                };
                return o3ERepositoryInfo;
            }
        }

        /// <summary>
        /// Full description that adds space and savings figures to the fields of
        /// RepositoryInfoLight. The raw space figures come from one statistics object, while the
        /// percent properties and each of the three ratios read the statistics again.
        /// </summary>
        public O3ERepositoryInfo RepositoryInfo
        {
            get
            {
                var stats = NativeStatisticsOrDefaults;
                var securityInfo = ReadCoreSecurityInfo();
                var encryptionScope = securityInfo != null ? securityInfo.CoreProtectionMethod : CoreProtectionMethod.None;
                var o3ERepositoryInfo = new O3ERepositoryInfo
                {
                    DisplayName = Configuration.DisplayName,
                    HostName = _server.Configuration.HostName,
                    LowLevelConfiguration = Configuration.LowLevelConfiguration,
                    NumberOfFiles = stats.NumberOfFiles,
                    TotalSize = stats.PhysicalCapacity,
                    UsedSpace = stats.PhysicallyUsed,
                    FreeSpace = stats.PhysicalCapacity - stats.PhysicallyUsed,
                    PercentFreeSpace = PercentFreeSpace,
                    PercentUsedSpace = PercentUsedSpace,
                    RepositoryStatus = Status,
                    IsRepositoryFrozen = IsFrozen,
                    ProtectionMethod = encryptionScope,
                    CompressionRatio = Statistics.CompressionRatio,
                    DeduplicationRatio = Statistics.DeduplicationRatio,
                    TotalSavingsRatio = Statistics.TotalSavingsRatio,
                    VersionInfo = ServerVersionInfo,
                    Id = Id,
                    ServerId = Configuration.ServerId,
                    MaxConcurrentOperations = Configuration.MaxConcurrentOperations,
                    PathOnServer = Configuration.PathOnServer,
                    Comment = Configuration.Comment,
                };
                return o3ERepositoryInfo;
            }
        }

        public O3EServerVersionInfo ServerVersionInfo
        {
            get { return _server.VersionInfo; }
        }

        /// <summary>
        /// Version of the client library loaded in this process, independent of any server or
        /// session.
        /// </summary>
        public O3EPluginVersionInfo PluginVersionInfo
        {
            get { return Common.O3E.Phantom.Implementation.O3ELibrary.LibraryVersionInfo; }
        }

        public O3ERepositoryStatistics NativeO3EStatistics
        {
            get { return NativeStatisticsOrDefaults; }
        }

        /// <summary>
        /// Created by InitializeSession or ReinitializeAllNativeConnectionsInternal, and disposed
        /// and nulled by CloseSession.
        /// </summary>
        public IO3EVolumeSnapshotRegistry VolumeSnapshotRegistry { get; private set; }

        /// <summary>
        /// Created in the constructor, recreated by InitializeSession and, when null, by
        /// ReinitializeAllNativeConnectionsInternal, and nulled by CloseSession. Delete also
        /// deletes its cache.
        /// </summary>
        public IO3EMetadataCachingService MetadataCachingService { get; private set; }

        public O3ECredentials Credentials
        {
            get { return _server.Configuration.O3ECredentials; }
        }

        /// <summary>
        /// Fixed values: dedupe and compression are never reported as enabled, while encryption is
        /// reported as supported.
        /// </summary>
        public override bool EnableDedupe
        {
            get { return false; }
        }

        public override bool EnableCompression
        {
            get { return false; }
        }

        public override bool SupportsEncryption
        {
            get { return true; }
        }

        public ServerState ServerState
        {
            get { return _server.ServerState; }
        }

        /// <summary>
        /// Plain flag set by callers; Statistics returns empty ratios while it is false.
        /// </summary>
        public bool Maintained { get; set; }

        /// <summary>
        /// The session belongs to the server object. InitializeSession restarts it through _server
        /// when the server is offline, in error or of unknown state.
        /// </summary>
        public IO3ESession Session
        {
            get { return _server.Session; }
        }

        public O3ERepositoryPath RepositoryPath
        {
            get { return Configuration.PathOnServer; }
        }

        /// <summary>
        /// Lists info for whichever of the default and encrypted storage groups exist, so it yields
        /// zero to two entries. It returns an empty list without touching the server unless a
        /// session, a registry and Up status are all present. Any exception from
        /// GetStorageGroupInfo propagates to the caller, and VerifyAvailability wraps it.
        /// </summary>
        public IEnumerable<O3EStorageGroupInfo> StorageGroupsInfo
        {
            get
            {
                var info = new List<O3EStorageGroupInfo>();
                if (Session == null || VolumeSnapshotRegistry == null || Status != RepositoryStatus.Up)
                {
                    return info;
                }
                var registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
                var storageGroups = new[] {registry.DefaultStorageGroup, registry.EncryptedStorageGroup};
                info.AddRange(
                    storageGroups.Where(x => x != null)
                        .Select(storageGroup => storageGroup.GetStorageGroupInfo()));

                return info;
            }
        }

        /// <summary>
        /// Runs the same query as StorageGroupsInfo, but a group whose GetStorageGroupInfo throws
        /// an O3EException is logged and replaced by an entry carrying only its name, so one group
        /// with an O3E error does not fail the whole list. Other exception types still propagate.
        /// </summary>
        public IEnumerable<O3EStorageGroupInfo> StorageGroupsInfoOrDefaults
        {
            get
            {
                var info = new List<O3EStorageGroupInfo>();
                if (Session != null && VolumeSnapshotRegistry != null && Status == RepositoryStatus.Up)
                {
                    var registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
                    var storageGroups = new[] {registry.DefaultStorageGroup, registry.EncryptedStorageGroup};
                    foreach (var storageGroup in storageGroups.Where(x => x != null))
                    {
                        O3EStorageGroupInfo storageInfo;
                        try
                        {
                            storageInfo = storageGroup.GetStorageGroupInfo();
                        }
                        catch (O3EException exception)
                        {
                            _logger.ErrorException(exception, "Cannot get info for storage group {0}", storageGroup.Name);
                            storageInfo = new O3EStorageGroupInfo {Name = storageGroup.Name};
                        }
                        info.Add(storageInfo);
                    }
                }
                return info;
            }
        }

        #endregion

        #region RepositoryBase members

        protected override int StatisticsRefreshSeconds
        {
            get { return StatisticsRefreshSecondsValue; }
        }

        /// <summary>
        /// NativeStatistics is whatever the base class last obtained. GetNativeStatistics returns
        /// null on failure, and before the first refresh there is none, so this fallback lets
        /// consumers read zero capacity and usage instead of checking for null.
        /// </summary>
        private O3ERepositoryStatistics NativeStatisticsOrDefaults
        {
            get { return NativeStatistics ?? new O3ERepositoryStatistics(); }
        }

        #endregion

        #region IO3ERepositoryInternal Members

        /// <summary>
        /// Writes only while Up; in any other status the call is ignored without an error.
        /// </summary>
        public void UpdateCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo)
        {
            if (Status == RepositoryStatus.Up)
            {
                VolumeSnapshotRegistry.WriteCoreSecurityInfo(securityInfo);
            }
        }

        /// <summary>
        /// Compares three views of the completed snapshots: the local cache, the metadata read from
        /// the server, and the images the caller holds in memory. A cache that disagrees with the
        /// server is only dropped, to be rebuilt later, while in-memory images that disagree with
        /// the server raise SnapshotsInMemoryInvalidException.
        /// </summary>
        public void VerifyRecoveryPointsCount(IList<IVolumeImage> imagesInMemory)
        {
            var imagesOk = true;
            var internalRegistry = ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry);
            // Only Completed and CompletedAfterRollback snapshots take part, in all three lists.
            // Sorting each list by hash code gives equal collections the same order, provided
            // equal descriptions have equal hash codes, so SequenceEqual does not depend on the
            // order in which items were read.
            var cachedVolumes = internalRegistry.ReadSnapshotDescriptionsFromCache()
                .Where(x => x.CreationState == O3EVolumeSnapshotCreationState.Completed
                    || x.CreationState == O3EVolumeSnapshotCreationState.CompletedAfterRollback)
                .OrderBy(x => x.GetHashCode());

            var metadataVolumes = internalRegistry.ReadSnapshotDescriptionsFromO3E()
                .Where(x => x.CreationState == O3EVolumeSnapshotCreationState.Completed
                    || x.CreationState == O3EVolumeSnapshotCreationState.CompletedAfterRollback)
                .OrderBy(x => x.GetHashCode());

            var areEquals = cachedVolumes.SequenceEqual(metadataVolumes);
            if (!areEquals)
            {
                _logger.Warn("O3E volume snapshots cache does not correspond to real repository content. " +
                    "It will be dropped and rebuilt later"
                );
                // Dropping the cache is not an error: the method goes on to the in-memory check.
                internalRegistry.DropVolumeSnapshotsCache();
            }

            //list in-memory stored
            var inMemoryVolumes = imagesInMemory.Cast<IVolumeImageInternal>().Select(x => {
                var o3eSnapshot = (O3EBasedVolumeSnapshot) x.VolumeSnapshot;
                var info = o3eSnapshot.O3ESnapshot.Specification;
                var state = info.IncompleteInfo.IncompleteCreatedAfterRollback
                    ? O3EVolumeSnapshotCreationState.CompletedAfterRollback
                    : O3EVolumeSnapshotCreationState.Completed;
                return new O3EVeryShortSnapshotDescription
                {
                    AgentId = x.AgentId,
                    DriverVolumeId = x.DriverVolumeId,
                    Epoch = x.EpochNumber,
                    CreationState = state,
                };
            }).OrderBy(x => x.GetHashCode()).ToList();

            // The in-memory list is compared with the server metadata, not with the cache, so
            // dropping the cache above does not change this outcome.
            var equalInMemory = metadataVolumes.SequenceEqual(inMemoryVolumes);
            if (!equalInMemory)
            {
                _logger.Warn("List of volume snapshots stored in memory does not correspond to real repository content. " +
                    "Maintain repository job will be started");
                imagesOk = false;
            }

            if (!imagesOk)
            {
                throw new SnapshotsInMemoryInvalidException();
            }
        }

        /// <summary>
        /// Changes only the in-memory configuration; unlike the CanLoadSnapshotsFromFastCache and
        /// frozen-state setters, it does not call UpdateConfiguration.
        /// </summary>
        public void SetRepositoryName(string newName)
        {
            Configuration.DisplayName = newName;
        }

        /// <summary>
        /// Runs the registry's integrity check with the repository in Maintenance status and
        /// restores the previous status in finally, even on failure or cancellation. An empty
        /// registry returns at once without changing status.
        /// </summary>
        public void VerifyIntegrity(CancellationToken cancellationToken, 
            Action<string> resolveAndDelete,
            Action<uint, uint> progressCallback)
        {
            var numberOfSnapshots = VolumeSnapshotRegistry.SnapshotCount;
            if (numberOfSnapshots == 0)
            {
                return;
            }

            var backupStatus = Status;
            Status = RepositoryStatus.Maintenance;

            // Progress is rescaled to a 0..100 range from the snapshot count, and the total that
            // the registry reports is ignored. With 4 snapshots each one is worth 25 percent, so
            // done = 3 reports 75 of 100; the cast to uint truncates any fraction.
            var percentsPerSnap = 100.0/numberOfSnapshots;
            try
            {
                VolumeSnapshotRegistry.VerifyIntegrity(cancellationToken, resolveAndDelete, (done, total) =>
                {
                    if (progressCallback != null)
                    {
                        progressCallback((uint) (done*percentsPerSnap), 100);
                    }
                });
            }
            finally
            {
                // Restores whatever status held before, even if it was not Up.
                Status = backupStatus;
            }
        }

        /// <summary>
        /// Holds Maintenance status only for the duration of the call and restores the previous
        /// status afterwards, as VerifyIntegrity does.
        /// </summary>
        public void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            var backupStatus = Status;
            Status = RepositoryStatus.Maintenance;
            try
            {
                // Each reported done value is treated as an increment and summed. With total 3 and
                // a first report of 1, doneSoFar becomes 1, giving 33.3 percent, which
                // Math.Ceiling reports as 34. The sum is kept only while a progressCallback
                // exists.
                var doneSoFar = 0UL;
                VolumeSnapshotRegistry.VerifyReadingData(cancellationToken, (done, total) =>
                {
                    if (progressCallback != null)
                    {
                        doneSoFar += done;
                        var percent = 1.0*doneSoFar/total*100;
                        progressCallback((uint) Math.Ceiling(percent), 100);
                    }
                });
            }
            finally
            {
                Status = backupStatus;
            }
        }

        /// <summary>
        /// Suspends the repository before asking the registry to drop its underlying connection
        /// through the unsafe variant, which keeps loaded snapshots. Without a registry only the
        /// status changes. Failures are logged and rethrown with the status still Suspended.
        /// </summary>
        public void UnsafeDropAllNativeConnectionsIfAny()
        {
            Status = RepositoryStatus.Suspended;
            try
            {
                if (VolumeSnapshotRegistry != null)
                {
                    ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry)
                        .UnsafeDropUnderlyingStuffWithoutUnloadingSnapshots();
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to drop underlying facilities/session");
                Status = RepositoryStatus.Suspended;
                throw;
            }
        }

        /// <summary>
        /// Suspended is set before the drop, so status-gated members stop using the registry during
        /// teardown; failures are logged and rethrown.
        /// </summary>
        public void DropAllNativeConnectionsIfAny()
        {
            try
            {
                Status = RepositoryStatus.Suspended;
                DropAllNativeConnectionsIfAnyInternal();
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to drop underlying facilities/session");
                throw;
            }
        }

        /// <summary>
        /// Always attempts a fresh connection, even when dropping the old one failed, because the
        /// drop's exception is swallowed. Status moves to Initializing and then Up on success, or
        /// to Suspended with the exception rethrown on failure.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Should not throw.")]
        public void ReinitializeAllNativeConnections()
        {
            try
            {
                DropAllNativeConnectionsIfAny();
            }
            catch (Exception)
            {
                //suppressed
            }

            try
            {
                Status = RepositoryStatus.Initializing;
                ReinitializeAllNativeConnectionsInternal();
                Status = RepositoryStatus.Up;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to re-initialize underlying facilities");
                Status = RepositoryStatus.Suspended;
                throw;
            }
        }

        /// <summary>
        /// Both marker helpers do nothing when no registry exists.
        /// </summary>
        public void CreateTempUserMarkerFile(string name)
        {
            if (VolumeSnapshotRegistry != null)
            {
                ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry).CreateTempUserMarkerFile(name);
            }
        }

        public void DeleteTempUserMarkerFile(string name)
        {
            if (VolumeSnapshotRegistry != null)
            {
                ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry).DeleteTempUserMarkerFile(name);
            }
        }

        /// <summary>
        /// Calls the public drop and reinitialize, so on this path the connection is dropped once
        /// here and once inside ReinitializeAllNativeConnections. On failure it drops again,
        /// leaving the repository Suspended and disconnected, then rethrows.
        /// </summary>
        public void Reanimate()
        {
            try
            {
                DropAllNativeConnectionsIfAny();
                ReinitializeAllNativeConnections();
            }
            catch (Exception)
            {
                DropAllNativeConnectionsIfAny();
                throw;
            }
        }

        /// <summary>
        /// Drops and rebuilds the connection, then checks availability and that the caller's
        /// in-memory images match the server. Status ends as Down when maintenance will follow and
        /// as Up otherwise. Any failure, including SnapshotsInMemoryInvalidException from the count
        /// check, leaves Suspended with the connection dropped and is rethrown.
        /// </summary>
        public void Reanimate(IList<IVolumeImage> imagesInMemory, bool willRunMaintenance)
        {
            try
            {
                Status = RepositoryStatus.Suspended;
                DropAllNativeConnectionsIfAnyInternal();
                // Uses Maintenance instead of Initializing while reconnecting when a maintenance
                // job is planned. In both cases StorageGroupsInfo inside VerifyAvailability stays
                // empty, because the status is not Up.
                Status = willRunMaintenance ? RepositoryStatus.Maintenance : RepositoryStatus.Initializing;
                ReinitializeAllNativeConnectionsInternal();
                VerifyAvailability();
                VerifyRecoveryPointsCount(imagesInMemory);
                Status = willRunMaintenance ? RepositoryStatus.Down : RepositoryStatus.Up;
            }
            catch (Exception)
            {
                Status = RepositoryStatus.Suspended;
                DropAllNativeConnectionsIfAnyInternal();
                throw;
            }
        }

        /// <summary>
        /// Read-only availability checks come first, then the write test in VerifyConnectionAlive;
        /// either one suspends the repository on failure.
        /// </summary>
        public void VerifyRepositoryAlive()
        {
            VerifyAvailability();
            VerifyConnectionAlive();
        }

        /// <summary>
        /// Throws InvalidOperationException naming the current status unless the repository is Up.
        /// </summary>
        public O3EVersionInfo GetSnapshotVersionInfo(string snapshotName)
        {
            if (Status == RepositoryStatus.Up)
            {
                var versionInfo = VolumeSnapshotRegistry.GetSnapshotVersionInfo(snapshotName);
                return versionInfo;
            }
            throw new InvalidOperationException(
                string.Format(CultureInfo.InvariantCulture, "Cannot get snapshot version info while repository has '{0}' status", Status)
            );
        }


        /// <summary>
        /// Both bitmap getters read a per-snapshot file from a local cache directory named in the
        /// low-level configuration; transferred blocks use previousEpoch 0 in the file name.
        /// </summary>
        public IBitmap GetVolumeSnapshotTransferredBlocks(Guid agentId, Guid volumeDriverId, uint epoch)
        {
            return GetTemporaryCachedBitmap(agentId, volumeDriverId, epoch,
                Configuration.LowLevelConfiguration.ReplicationIndividualBitmapCachePath
            );
        }


        public IBitmap GetVolumeSnapshotMigratedBlocks(Guid agentId, Guid volumeDriverId, uint epoch, uint previousEpoch)
        {
            return GetTemporaryCachedBitmap(agentId, volumeDriverId, epoch,
                Configuration.LowLevelConfiguration.MigrationIndividualBitmapCachePath, previousEpoch
            );
        }

        /// <summary>
        /// Requires an existing registry, because there is no status or null check before the
        /// passphrase is passed to the storage groups.
        /// </summary>
        public void SetEncryptionPassphrase(string passphrase)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
            registry.SetStorageGroupPassphrase(passphrase);
        }

        /// <summary>
        /// Tears the repository down in a fixed order: test the connection, unfreeze, switch to
        /// Deleting, update and optionally delete server content, delete the local metadata cache,
        /// then unmount. Server-side work runs only when the write test passed and both a registry
        /// and a session exist; otherwise only the local cleanup happens.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I catch what I want")]
        public void Delete(bool deleteContent, bool deleteContainers)
        {
            bool sessionIsOk;
            try
            {
                // A failed test is recorded instead of thrown, so deletion still proceeds.
                // VerifyConnectionAlive itself sets Suspended on failure and first tries to
                // reconnect when no registry exists.
                VerifyConnectionAlive();
                sessionIsOk = true;
            }
            catch (Exception)
            {
                sessionIsOk = false;
            }

            // The repository is unfrozen and the configuration saved. Switching to Deleting then
            // lets the status handler remove the online marker.
            SetStatusFrozen(false);
            Status = RepositoryStatus.Deleting;

            if (sessionIsOk && VolumeSnapshotRegistry != null && Session != null)
            {
                try
                {
                    // The marker removal is repeated explicitly and the usage log gets a deletion
                    // entry; an O3E error here is only a warning, so content deletion can still
                    // run.
                    MarkRepositoryOffline();
                    LogDeletedAction();
                }
                catch (O3EException exception)
                {
                    _logger.WarnException(exception, "Failed to update repository metadata while deleting it.");
                }

                // deleteContainers has an effect only together with deleteContent; containers are
                // addressed by the id built from this core and this repository.
                if (deleteContent)
                {
                    VolumeSnapshotRegistry.DeleteAllSnapshots();
                    if (deleteContainers)
                    {
                        VolumeSnapshotRegistry.DeleteContainers(O3ERepositoryId.Build(_coreId, Id));
                    }
                }
            }
            else
            {
                _logger.Debug(
                    "An attempt was made to cleanup O3E repository when session was already disposed or connection was prematurely closed. Will not do this."
                );
            }
            if (MetadataCachingService != null)
            {
                MetadataCachingService.DeleteMetadataCache();
                MetadataCachingService.Dispose();
            }
            // Status is Deleting at this point, not Down, so Unmount runs its full path: it logs
            // the unmount if a session remains, closes the session and ends in Down.
            Unmount();
        }

        #endregion

        #region Mountable Members

        /// <summary>
        /// Reports progress 0 of 1, and 1 of 1 only after every step succeeded. Storage groups are
        /// created only for a repository that was just created. Availability is verified before the
        /// mount is logged, so a failed check leaves Suspended status and no usage-log entry.
        /// </summary>
        public override void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress)
        {
            _logger.Trace("Trying to mount an O3E repository {0}", Name);
            progress(0, 1);
            InitializeSession(ignoreErrors: false, createStorageGroups: jobRequest.IsNewlyCreatedRepository);
            VerifyAvailability();
            LogMountedAction();
            // Turns on observation on the shared server object when it is not already active.
            if (_server.ServerObservationActive == false)
            {
                _server.ServerObservationActive = true;
            }
            progress(1, 1);
        }

        /// <summary>
        /// Serialised by _repositoryActionLock, so concurrent Unmount calls cannot close the
        /// session at the same time. A repository already Down is left alone.
        /// </summary>
        public override void Unmount()
        {
            lock (_repositoryActionLock)
            {
                if (Status != RepositoryStatus.Down)
                {
                    _logger.Trace("Trying to unmount an O3E repository {0}", Name);
                    LogUnmountedAction();
                    // Deleting is set before CloseSession so the status handler removes the online
                    // marker while the registry still exists; Down is set after the close.
                    Status = RepositoryStatus.Deleting;
                    CloseSession();
                    Status = RepositoryStatus.Down;
                }
                else
                {
                    _logger.Trace("Repository '{0}' is already has '{1}' state", Name, Status);
                }
            }
        }

        #endregion

        #region IO3ERepository Members

        public override void VerifyRepositoryLocations()
        {
            VerifyAvailability();
        }

        /// <summary>
        /// Unlike VerifyRepositoryLocations, this refuses any status other than Up with a localized
        /// InvalidOperationException before checking availability.
        /// </summary>
        public override void VerifyRecoveryPointsFileSystem()
        {
            if (Status != RepositoryStatus.Up)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.CannotVerifyAvailabilityOfRepositoryBecauseItHasIncorrectStatus,
                        Name, Status)
                    );
            }
            VerifyAvailability();
        }

        /// <summary>
        /// Each builder method first records the agent's display name under the "agent" metadata
        /// key, which GetAgentDisplayName reads back. It then wraps the snapshot that the factory
        /// creates in the matching builder type.
        /// </summary>
        public override IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(
            VolumeImageBuilderParameters builderParameters
            )
        {
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = builderParameters.AgentDisplayName,
                AgentId = builderParameters.AgentId,
            };
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);
            var snapshot = _volumeSnapshotBuilderFactory.CreateBaseSnapshot(VolumeSnapshotRegistry, builderParameters);
            return new O3EBasedVolumeSnapshotBuilder(snapshot);
        }


        public override IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(
            VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = builderParameters.AgentDisplayName,
                AgentId = builderParameters.AgentId,
            };
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);
            var snapshot = _volumeSnapshotBuilderFactory.CreateBaseSnapshotDirectToTarget(VolumeSnapshotRegistry, builderParameters);
            return new O3EBasedVolumeSnapshotBuilderDirectToTarget(snapshot);
        }


        public override IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(
            VolumeImageBuilderParameters builderParameters, bool createInStagingArea
            )
        {
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = builderParameters.AgentDisplayName,
                AgentId = builderParameters.AgentId,
            };
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);

            // createInStagingArea selects the replication snapshot; otherwise a plain raw snapshot
            // is built.
            var snapshot = createInStagingArea
                ? _volumeSnapshotBuilderFactory.CreateSnapshotReplication(VolumeSnapshotRegistry, builderParameters)
                : _volumeSnapshotBuilderFactory.CreateSnapshotRaw(VolumeSnapshotRegistry, builderParameters);
            return new O3EBasedVolumeSnapshotRawBuilder(snapshot);
        }

        public IO3EOnlyDirectVolumeSnapshotRawBuilder CreateRawVolumeImageBuilderO3EDirectReplication(VolumeImageBuilderParameters builderParameters)
        {
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = builderParameters.AgentDisplayName,
                AgentId = builderParameters.AgentId,
            };
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);

            var snapshot = _volumeSnapshotBuilderFactory.CreateSnapshotDirectReplication(VolumeSnapshotRegistry, builderParameters);
            return new O3EOnlyDirectVolumeSnapshotRawBuilder(snapshot);
        }

        /// <summary>
        /// Both deletion notifications are dropped silently unless the repository is Up and has a
        /// registry.
        /// </summary>
        public void NotifySnapshotDeletionStarted()
        {
            if (Status == RepositoryStatus.Up && VolumeSnapshotRegistry != null)
            {
                VolumeSnapshotRegistry.NotifySnapshotDeletionStarted();
            }
        }

        public void NotifySnapshotDeletionFinished()
        {
            if (Status == RepositoryStatus.Up && VolumeSnapshotRegistry != null)
            {
                VolumeSnapshotRegistry.NotifySnapshotDeletionFinished();
            }
        }

        /// <summary>
        /// Reads the association written by the builder methods; returns an empty string when the
        /// repository is not Up or when no association was stored.
        /// </summary>
        public override string GetAgentDisplayName(Guid agentId)
        {
            AgentAssociation info = null;
            if (Status == RepositoryStatus.Up)
            {
                info = VolumeSnapshotRegistry.ReadAgentCustomMetadata<AgentAssociation>(agentId, "agent");
            }

            if (info != null)
            {
                return info.AgentDisplayName;
            }

            return string.Empty;
        }

        /// <summary>
        /// A repository that is not Up yields default(T), which is null for reference types,
        /// instead of an error. WriteAgentCustomMetadata below has no status check.
        /// </summary>
        public override T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            return Status == RepositoryStatus.Up
                ? VolumeSnapshotRegistry.ReadAgentCustomMetadata<T>(agentId, name)
                : default(T);
        }

        public override void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(agentId, name, value);
        }

        /// <summary>
        /// Returns a new empty list whatever the value of performFullCheck.
        /// </summary>
        public override IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck)
        {
            return new List<Guid>();
        }

        /// <summary>
        /// 50 * 1024^3 = 53,687,091,200 bytes. Casting to Int64 before multiplying keeps the
        /// product out of 32-bit arithmetic, where it would overflow.
        /// </summary>
        const Int64 LowSpaceEventThreshold = (Int64)50 * 1024 * 1024 * 1024; //50Gb
        /// <summary>
        /// Time of the last low-space event in local time; starting at MinValue lets the first low
        /// reading raise an event at once.
        /// </summary>
        DateTime _repositoryFreeSpaceCheckTime = DateTime.MinValue;

        /// <summary>
        /// Raises at most one low-free-space event per hour while free space stays under 50 GiB.
        /// Example: capacity 500 GiB and used 480 GiB leave 20 GiB and raise the event; a second
        /// check 30 minutes later is skipped, and one 61 minutes later raises it again.
        /// </summary>
        public void CheckRepositoryFreeSpace(UInt64 physicalCapacity, UInt64 physicallyUsed)
        {
            var freeSpace = physicalCapacity - physicallyUsed;
            if (freeSpace < LowSpaceEventThreshold)
            {
                //to avoid event flooding
                if (DateTime.Now.Subtract(TimeSpan.FromHours(MinimalWarningRefreshTime)) > _repositoryFreeSpaceCheckTime)
                {
                    EventGenerator.GenerateEvent<R3RepositoryLowDiskFreeSpaceEvent, Contracts.Events.EventDefinitions.R3.R3RepositoryEventDetailsInfo>(
                        new Contracts.Events.EventDefinitions.R3.R3RepositoryEventDetailsInfo(Id, Name));

                    _repositoryFreeSpaceCheckTime = DateTime.Now;
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Shows that the repository accepts writes. It recreates a small health-check file in this
        /// core's and repository's snapshots directory on the default device, writes the test bytes
        /// at offset 0, flushes, and deletes the file. A missing registry triggers a full reconnect
        /// first.
        /// </summary>
        public void VerifyConnectionAlive()
        {
            try
            {
                if (VolumeSnapshotRegistry == null)
                {
                    ReinitializeAllNativeConnections();
                }

                var defaultDevice = ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry).DefaultDevice;
                var path = O3EPath.BuildSnapshotsDirectoryPath(defaultDevice, O3ERepositoryId.Build(_coreId, Id));
                var healthCheckFilePath = O3EPath.Combine(path, "woodpecker");
                // A file left over from an earlier interrupted check is removed first, so
                // CreateFile starts from a new file.
                if (defaultDevice.FileExists(healthCheckFilePath))
                {
                    defaultDevice.DeleteFile(healthCheckFilePath);
                }
                using (var nativeFile = defaultDevice.CreateFile(healthCheckFilePath))
                {
                    var file = nativeFile.GetWritableFile();
                    file.Write(0, (uint) TestFileData.Length, TestFileData);
                    file.Flush();
                }
                defaultDevice.DeleteFile(healthCheckFilePath);
            }
            //there is absolutely no way to avoid it by verifying free space, because we can`t verify
            //free space within Storage Groups 
            catch (O3EException nativeException)
            {
                // Because && binds tighter than ||, this reads as "neither a space error nor an
                // already-exists error, or a timeout". Space errors (RepoSize, StoreFull, RepSize)
                // are rethrown as they are, and an already-exists error returns. Every other code
                // is wrapped in RepositoryException. Each path that throws suspends the repository
                // first.
                if ((nativeException.ErrorCode != ErrorCode.RepoSize) &&
                    (nativeException.ErrorCode != ErrorCode.StoreFull) &&
                    (nativeException.ErrorCode != ErrorCode.RepSize) &&
                    (nativeException.ErrorCode != ErrorCode.Exist)
                    || nativeException.ErrorCode == ErrorCode.TimeOut
                    )
                {
                    Status = RepositoryStatus.Suspended;
                    throw new RepositoryException();
                }

                if (nativeException.ErrorCode == ErrorCode.Exist)
                {
                    return;
                }
                Status = RepositoryStatus.Suspended;
                throw;
            }
            catch (Exception)
            {
                // Any failure that is not an O3EException suspends the repository and is rethrown.
                // The rethrow inside the O3EException clause does not reach this clause, since a
                // catch clause does not handle exceptions thrown by a sibling clause.
                Status = RepositoryStatus.Suspended;
                throw;
            }
        }

        public void SetStatusServerMaintenance()
        {
            Status = RepositoryStatus.ServerMaintenance;
        }

        /// <summary>
        /// Checks three things in order: a session exists, the server answers a storage group
        /// query, and the registry's snapshot directories are reachable. Any failure, including the
        /// wrapped exceptions thrown inside, sets Suspended in the outer catch and is rethrown.
        /// </summary>
        public void VerifyAvailability()
        {
            try
            {
                if (Session == null)
                {
                    var exceptionMessage = SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.O3ESessionIsNotInitializedRepoIsDown, _server.Configuration.HostName,
                        Configuration.DisplayName);
                    throw new RepositoryUnavailableException(exceptionMessage, RepositoryStatus.Suspended);
                }

                try
                {
                    // GetStorageGroups exercises the session even when StorageGroupsInfo returns
                    // an empty list because the status is not yet Up, as during Reanimate.
                    Session.GetStorageGroups();
                    var info = StorageGroupsInfo.FirstOrDefault();
                    if (info != null)
                    {
                        _logger.Trace("Got storage group info successfully for '{0}'", info.Name);
                    }
                }
                catch (Exception exception)
                {
                    var exceptionMessage = SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.RepositoryHostIsNotReachable, _server.Configuration.HostName);

                    throw new RepositoryUnavailableException(exceptionMessage, Name, RepositoryStatus.Suspended, exception);
                }

                var registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
                registry.VerifySnapshotsDirectoriesAvailability(false);
            }
            catch (Exception)
            {
                Status = RepositoryStatus.Suspended;
                throw;
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Acts only on the first call with disposing true: it closes the session and detaches the
        /// status handler. A call with disposing false does nothing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Dispose should not throw")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    CloseSession();
                    RepositoryStatusChanged -= RepositoryStatusChangedHandler;
                    _disposed = true;
                }
            }
        }

        protected override bool GetStatusFrozen()
        {
            return Configuration.IsFrozen;
        }

        /// <summary>
        /// Reports NotOptimized in every state.
        /// </summary>
        protected override void PopulateRepositoryOptimizationInfo(RepositoryInfo repositoryInfo)
        {
            repositoryInfo.OptimizationState = RepositoryOptimizationState.NotOptimized;
        }

        /// <summary>
        /// Frozen state lives in the configuration and is saved immediately.
        /// </summary>
        protected override void SetStatusFrozen(bool value)
        {
            Configuration.IsFrozen = value;
            UpdateConfiguration();
        }

        /// <summary>
        /// Builds native statistics from the default device's capacity and usage plus the summed
        /// counters of each existing storage group, then checks for low free space. Any failure,
        /// including a null registry, is logged, suspends the repository and returns null, which
        /// NativeStatisticsOrDefaults turns into zeros.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "That's correct")]
        protected override O3ERepositoryStatistics GetNativeStatistics()
        {
            try
            {
                var registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
                var storageGroups = new[] {registry.DefaultStorageGroup, registry.EncryptedStorageGroup};
                var deviceInfo = registry.DefaultDevice.GetDeviceInfo();

                var statistics = new O3ERepositoryStatistics
                {
                    PhysicalCapacity = deviceInfo.PhysicalCapacity,
                    PhysicallyUsed = deviceInfo.PhysicalUsed
                };

                // Counters of the default and encrypted groups are added together. A null group is
                // skipped, so with only the default group the totals equal its own values.
                foreach (
                    var info in
                        storageGroups.Where(storageGroup => storageGroup != null)
                            .Select(storageGroup => storageGroup.GetStorageGroupInfo()))
                {
                    statistics.BytesIngested += info.BytesIngested;
                    statistics.NumberOfFiles += info.NumberOfFiles;
                    statistics.NumberOfNodes += info.NumberOfNodes;
                    statistics.BytesPostDedupe += info.BytesPostDedupe;
                    statistics.BytesPostCompression += info.BytesPostCompression;
                    statistics.BytesPostEncryption += info.BytesPostEncryption;
                    statistics.ReadThroughput += info.ReadThroughput;
                    statistics.WriteThroughput += info.WriteThroughput;
                }

                // Runs on every successful refresh, so the low-space event depends on statistics
                // being refreshed.
                CheckRepositoryFreeSpace(statistics.PhysicalCapacity, statistics.PhysicallyUsed);

                return statistics;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Could not get statistics from an O3E device");
                Status = RepositoryStatus.Suspended;
                return null;
            }
        }

        /// <summary>
        /// Base values are filled first; then the type, name, check state and an empty file list
        /// are set for this repository type.
        /// </summary>
        protected override void PopulateRepositorySummaryInfo(RepositorySummaryInfo repositorySummary)
        {
            base.PopulateRepositorySummaryInfo(repositorySummary);
            repositorySummary.RepositoryType = RepositoryType.O3E;
            repositorySummary.Specification = new RepositorySpecification
            {
                Name = Name,
            };
            repositorySummary.RepositoryCheckState = Configuration.RepositoryCheckState;
            repositorySummary.RepositoryName = Name;
            repositorySummary.Files = new Collection<RepositoryFileInfo>();
        }

        /// <summary>
        /// Drops the native connection but keeps the registry object and its loaded snapshots, so
        /// ReinitializeAllNativeConnectionsInternal can reattach it to a new session.
        /// </summary>
        private void DropAllNativeConnectionsIfAnyInternal()
        {
            if (VolumeSnapshotRegistry != null)
            {
                ((IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry)
                    .DropUnderlyingStuffWithoutUnloadingSnapshots();
            }
        }

        /// <summary>
        /// Validates or repairs the server session first and throws InvalidOperationException if
        /// that fails. An existing registry is reattached to the current session without reloading
        /// snapshots. Without one, a new registry is created with createStorageGroups false, so
        /// this path does not create storage groups.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Should not throw.")]
        private void ReinitializeAllNativeConnectionsInternal()
        {
            if (_server.ValidateAndFixSessionIfNeeded() == false)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    O3ELocalization.FailedToMountRepositoryServiceIsInErrorState, Name, _server.Configuration.HostName));
            }

            // Recreates the caching service if CloseSession cleared it, since the registry factory
            // takes it as a dependency.
            if (MetadataCachingService == null)
            {
                MetadataCachingService = _metadataCachingServiceFactory.Create(Id.ToString(), Configuration.PathOnServer);
            }

            IO3EVolumeSnapshotRegistryInternal registry = null;
            if (VolumeSnapshotRegistry != null)
            {
                registry = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
            }

            if (registry != null)
            {
                registry.ReInitializeWithoutReloadingSnapshots(Session);
            }
            else
            {
                VolumeSnapshotRegistry = _volumeSnapshotRegistryFactory.Create(
                    Session, this, _coreId, MetadataCachingService, false
                );
            }
        }

        /// <summary>
        /// Rebuilds everything from scratch. It tears down any previous registry and caching
        /// service, restarts the server session if the server is offline, in error or of unknown
        /// state, then creates the caching service and the registry and sets Up.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I catch what I want")]
        private void InitializeSession(bool ignoreErrors, bool createStorageGroups)
        {
            // Passing through Deleting before CloseSession lets the status handler delete the
            // online marker while the old registry still exists; Down and then Initializing record
            // the teardown and the start of initialization as separate changes.
            Status = RepositoryStatus.Deleting;
            CloseSession();
            Status = RepositoryStatus.Down;
            Status = RepositoryStatus.Initializing;
            // A failed server restart is reported as InvalidOperationException with Suspended
            // status, and the original exception is not attached.
            if ((_server.ServerState.IsOfflineOrError()) || (_server.ServerState == ServerState.Unknown))
            {
                try
                {
                    _server.CloseSession();
                    _server.InitializeSession();
                }
                catch (Exception)
                {
                    Status = RepositoryStatus.Suspended;
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture,
                            O3ELocalization.FailedToMountRepositoryServiceIsInErrorState, Name,
                            _server.Configuration.HostName));
                }
            }
            try
            {
                MetadataCachingService = _metadataCachingServiceFactory.Create(Id.ToString(), Configuration.PathOnServer);
                _logger.Trace("Trying to create a session related to the repository {0}", Name);

                _rootFolderPath = GetRepositoryRootFolderPath();
                VolumeSnapshotRegistry = _volumeSnapshotRegistryFactory.Create(
                    Session, this, _coreId, MetadataCachingService, createStorageGroups
                );

                // Setting Up here makes the status handler create the online marker through the
                // new registry.
                Status = RepositoryStatus.Up;
            }
            catch (Exception ex)
            {
                // Errors from the O3E library, thrown directly or as the inner exception, are
                // swallowed only when ignoreErrors is true; all other errors are rethrown. Either
                // way the status stays Suspended.
                Status = RepositoryStatus.Suspended;
                if (ex is O3EException || ex.InnerException is O3EException)
                {
                    if (ignoreErrors == false) throw;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Nulling both references lets the null checks elsewhere see the closed state, and lets
        /// the next initialization create fresh instances.
        /// </summary>
        private void CloseSession()
        {
            if (VolumeSnapshotRegistry != null)
            {
                VolumeSnapshotRegistry.Dispose();
                VolumeSnapshotRegistry = null;
            }
            if (MetadataCachingService != null)
            {
                MetadataCachingService.Dispose();
                MetadataCachingService = null;
            }
        }

        /// <summary>
        /// Entries carry the UTC time with invariant formatting, this repository's id and name, and
        /// the core id. Mount entries are written only when the repository reached Up.
        /// </summary>
        private void LogMountedAction()
        {
            if (Status != RepositoryStatus.Up)
            {
                return;
            }
            VolumeSnapshotRegistry.AppendRepositoryUsageLog(
                string.Format(
                    CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was mounted by Core '{3}'",
                    DateTime.UtcNow, Id, Name, _coreId)
            );
        }

        /// <summary>
        /// Skipped when the session or the registry is already gone, as after a failed mount.
        /// </summary>
        private void LogUnmountedAction()
        {
            if (VolumeSnapshotRegistry == null || Session == null)
            {
                return;
            }
            VolumeSnapshotRegistry.AppendRepositoryUsageLog(
                string.Format(
                    CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was unmounted by Core '{3}'",
                    DateTime.UtcNow, Id, Name, _coreId)
            );
        }

        private void LogDeletedAction()
        {
            if (VolumeSnapshotRegistry == null || Session == null)
            {
                return;
            }
            VolumeSnapshotRegistry.AppendRepositoryUsageLog(
                string.Format(
                    CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was deleted from Core '{3}'",
                    DateTime.UtcNow, Id, Name, _coreId)
            );
        }

        /// <summary>
        /// Reads one string value from a fixed key under the local machine registry hive. Returns
        /// null when the key is absent, and also when the value is absent, since GetValue then
        /// returns null; a value that is not a string makes the cast throw.
        /// </summary>
        private static string GetRepositoryRootFolderPath()
        {
            using (
                var registryKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\services\Ocafsd\Parameters\Environment"))
            {
                if (registryKey != null)
                {
                    var value = registryKey.GetValue("DELLRDASVC_VOLUME");
                    return (string) value;
                }
                return null;
            }
        }

        /// <summary>
        /// Creating the marker needs both a registry and a session; otherwise only a warning is
        /// logged, so the status change still completes.
        /// </summary>
        private void MarkRepositoryOnline()
        {
            if (VolumeSnapshotRegistry == null || Session == null)
            {
                _logger.Warn("Cannot create repository '{0}' online marker file since connection session was closed", Name);
                return;
            }
            VolumeSnapshotRegistry.CreateRepositoryOnlineMarkerFile();
            _logger.Debug("Repository '{0}' online marker has been created", Name);
        }

        private void MarkRepositoryOffline()
        {
            if (VolumeSnapshotRegistry == null || Session == null)
            {
                _logger.Warn("Cannot delete repository '{0}' online marker file since connection session was closed", Name);
                return;
            }
            VolumeSnapshotRegistry.DeleteRepositoryOnlineMarkerFile();
            _logger.Debug("Repository '{0}' online marker has been deleted", Name);
        }

        /// <summary>
        /// Acts on only two status changes: Up creates the online marker and Deleting removes it.
        /// O3E errors with code Status or Exist are logged and swallowed, so the status change
        /// itself is not disturbed; any other error propagates to whoever changed the status.
        /// </summary>
        private void RepositoryStatusChangedHandler(object sender, RepositoryStatusChangedEventArgs e)
        {
            try
            {
                switch (e.NewStatus)
                {
                    case RepositoryStatus.Up:
                        MarkRepositoryOnline();
                        break;
                    case RepositoryStatus.Deleting:
                        MarkRepositoryOffline();
                        break;
                }
            }
            catch (O3EException exception)
            {
                if (exception.ErrorCode == ErrorCode.Status)
                {
                    const string message = "Could not change repository online marker. Repository current status read only.";
                    _logger.ErrorException(exception, message);
                }
                else if (exception.ErrorCode == ErrorCode.Exist)
                {
                    const string message = "Could not change repository online marker. No free space available.";
                    _logger.ErrorException(exception, message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads only while Up; other statuses give null, which the info properties report as
        /// CoreProtectionMethod.None.
        /// </summary>
        private O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo()
        {
            return Status != RepositoryStatus.Up ? null : VolumeSnapshotRegistry.ReadCoreSecurityInfo();
        }

        /// <summary>
        /// Starts from an empty sparse bitmap and returns it unchanged when the cache directory or
        /// the file is missing. The file name joins agent, volume, epoch and previous epoch with
        /// '#', so epoch 7 with no previous epoch ends in "#7#0".
        /// </summary>
        private static IBitmap GetTemporaryCachedBitmap(Guid agentId, Guid volumeDriverId, uint epoch,
            string bitmapLocationPath, ulong previousEpoch = 0
            )
        {
            IBitmap bitmap = new SparseBitmap(0);

            var path = bitmapLocationPath;

            if (Directory.Exists(path))
            {
                var fileName =
                    string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", agentId, volumeDriverId, epoch) + "#" +
                    previousEpoch;
                var fullBitmapFilePath = Path.Combine(path, fileName);
                if (File.Exists(fullBitmapFilePath))
                {
                    // The writer is built over the bitmap with the parameter 8 * 1024 = 8192 and
                    // the file path, then disposed at once; whatever content it leaves in the
                    // bitmap is what the caller receives.
                    using (new BitmapWriterWithOnDiskCaching(bitmap, 8*1024, fullBitmapFilePath))
                    {
                    }
                }
                else
                {
                    _logger.Debug("Bitmap file '{0}' does not exist", fullBitmapFilePath);
                }
            }
            return bitmap;
        }

        #endregion //IO3ERepositoryInternal Members

        #region Private Members

        /// <summary>
        /// Taken by Unmount.
        /// </summary>
        private readonly object _repositoryActionLock = new object();

        private readonly IO3EVolumeSnapshotRegistryFactory _volumeSnapshotRegistryFactory;
        private readonly IO3EMetadataCachingServiceFactory _metadataCachingServiceFactory;
        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;
        private readonly Guid _coreId;
        private readonly IO3EServer _server;
        /// <summary>
        /// Written by InitializeSession and read through RootFolderPath.
        /// </summary>
        private string _rootFolderPath;
        /// <summary>
        /// Guards Dispose so that the session is closed and the handler detached only once.
        /// </summary>
        private bool _disposed;

        #endregion // Private Members
    }
}
