/*
 * Wraps one O3E storage location as a Core repository: it owns the volume snapshot registry and
 * metadata cache built over the shared server session, and derives capacity, usage and savings
 * figures from the device and its storage groups. Mount calls InitializeSession to rebuild the
 * registry and then probes availability. Unmount and Dispose tear down through CloseSession.
 * Status drives most behaviour, since many members act only when it is Online. Changes of status
 * reach RepositoryStatusChangedHandler, which creates or deletes an online marker file on the
 * storage. Reanimate and the drop/reinitialize pair swap only the native connections, keeping
 * snapshots already loaded in memory, so a dropped connection can be restored without a full
 * reload.
 */
using System;
using System.Collections.Generic;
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
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.O3E.DR;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using RepositoryStatus = Replay.Core.Contracts.Repositories.RepositoryStatus;
using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;
using RepositoryException = Replay.Common.O3E.Contracts.RepositoryException;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// Repository backed by a server-side O3E path. Most queries and writes go through
    /// VolumeSnapshotRegistry, which is null before a successful mount and after CloseSession, so
    /// callers that skip the Online check must know the registry exists.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Each my class will have this warning!")]
    public class O3ERepository : RepositoryBase<O3ERepositoryStatistics, O3ERepositoryConfiguration>, IO3ERepositoryInternal
    {
        /// <summary>
        /// Returned by StatisticsRefreshSeconds as the refresh interval, in seconds, for native
        /// statistics.
        /// </summary>
        private const int StatisticsRefreshSecondsValue = 120;
        /// <summary>
        /// Minimum gap in hours between two low-free-space events raised by
        /// CheckRepositoryFreeSpace.
        /// </summary>
        private const int MinimalWarningRefreshTime = 1; //hours
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Serializes Unmount so that two concurrent calls cannot both pass the Locked check and
        /// close the session twice.
        /// </summary>
        private readonly object _repositoryActionLock = new object();
        private readonly IO3EVolumeSnapshotRegistryFactory _volumeSnapshotRegistryFactory;
        private readonly IO3EMetadataCachingServiceFactory _metadataCachingServiceFactory;
        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;
        private readonly Guid _coreId;
        private readonly IO3EServer _server;
        /// <summary>
        /// Filled by InitializeSession from the registry; stays null until a mount runs or if the
        /// key is absent.
        /// </summary>
        private string _rootFolderPath;
        private bool _disposed;
        /// <summary>
        /// Payload written to the probe file by VerifyConnectionAlive to prove the device accepts
        /// writes.
        /// </summary>
        private static readonly byte[] TestFileData = Encoding.ASCII.GetBytes("woodpecker");
        /// <summary>
        /// Time of the last low-space event; MinValue lets the very first qualifying check raise an
        /// event at once.
        /// </summary>
        private DateTime _repositoryFreeSpaceCheckTime = DateTime.MinValue;

        /// <summary>
        /// Builds a metadata cache right away so the service exists before any mount, and
        /// subscribes the marker handler that Dispose later removes. The registry itself is created
        /// only by InitializeSession or ReinitializeAllNativeConnections.
        /// </summary>
        public O3ERepository(
            O3ERepositoryConfiguration configuration,
            Guid coreId,
            IO3EVolumeSnapshotRegistryFactory volumeSnapshotRegistryFactory,
            IO3EMetadataCachingServiceFactory metadataCachingServiceFactory,
            IConfigurationService configurationService,
            Core.Contracts.Events.IEventGenerator eventGenerator,
            IO3EVolumeSnapshotBuilderFactory volumeSnapshotBuilderFactory,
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

        public string RootFolderPath { get { return _rootFolderPath; } }

        public override string Name { get { return Configuration.DisplayName; } }

        public override Guid Id { get { return Configuration.Id; } }

        /// <summary>
        /// The setter persists through UpdateConfiguration right away, so the flag survives a
        /// restart without any further save call.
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

        public override ulong TotalCapacity { get { return NativeStatisticsOrDefaults.PhysicalCapacity; } }
        /// <summary>
        /// Free bytes as capacity minus used. When statistics are unavailable both default to zero,
        /// so this reads 0.
        /// </summary>
        public override ulong TotalAvailable
        {
            get
            {
                O3ERepositoryStatistics statistics = NativeStatisticsOrDefaults;
                return statistics.PhysicalCapacity-statistics.PhysicallyUsed;
            }
        }

        /// <summary>
        /// With capacity 1000 and used 250 this gives 750 / 1000 * 100 = 75.0. A zero capacity,
        /// including the default statistics, returns 0 instead of dividing by zero.
        /// </summary>
        public override double PercentFreeSpace
        {
            get
            {
                O3ERepositoryStatistics statistics = NativeStatisticsOrDefaults;
                return statistics.PhysicalCapacity != 0 
                    ? (((double)(statistics.PhysicalCapacity - statistics.PhysicallyUsed)) / statistics.PhysicalCapacity) * 100 
                    : 0;
            }
        }

        /// <summary>
        /// Same inputs as PercentFreeSpace: 250 of 1000 used gives 25.0, and zero capacity gives 0.
        /// </summary>
        public override double PercentUsedSpace
        {
            get
            {
                O3ERepositoryStatistics statistics = NativeStatisticsOrDefaults;
                return statistics.PhysicalCapacity != 0 
                    ? (((double)statistics.PhysicallyUsed) / statistics.PhysicalCapacity) * 100
                    : 0;
            }
        }

        /// <summary>
        /// Ratios are filled only when the repository is maintained, online and has ingested data;
        /// otherwise the default RepositoryStats is returned. Each ratio averages the per-group
        /// savings percentages and scales them to a fraction, e.g. groups reporting 40 and 60 give
        /// 50 / 100 = 0.5.
        /// </summary>
        public override RepositoryStats Statistics
        {
            get
            {
                var repositoryStats = new RepositoryStats();
                if (Maintained && Status == RepositoryStatus.Online)
                {
                    O3ERepositoryStatistics stats = NativeStatisticsOrDefaults;
                    if (stats.BytesIngested != 0)
                    {
                        // StorageGroupsInfoOrDefaults is evaluated afresh on each use here, so
                        // each of these lines queries the storage groups again; a failing group
                        // contributes zero savings rather than throwing.
                        repositoryStats.CompressionRatio = (StorageGroupsInfoOrDefaults.Any() ? StorageGroupsInfoOrDefaults.Average(x => x.CompressionSavings) : 0) / 100;
                        repositoryStats.DeduplicationRatio = (StorageGroupsInfoOrDefaults.Any() ? StorageGroupsInfoOrDefaults.Average(x => x.DedupeSavings) : 0) / 100;
                    }
                }
                return repositoryStats;
            }
        }

        public override RepositoryType RepositoryType
        {
            get { return RepositoryType.O3E; }
        }

        /// <summary>
        /// Same shape as RepositoryInfo but leaves out every statistics-based field, so it never
        /// reads device statistics or storage group savings.
        /// </summary>
        public O3ERepositoryInfo RepositoryInfoLight
        {
            get
            {
                // Security info is read only when Online; otherwise the protection method falls
                // back to None.
                O3ERepositoryCoreSecurityInfo sec = ReadCoreSecurityInfo();
                CoreProtectionMethod coreProtectionMethod = sec != null ? sec.CoreProtectionMethod : CoreProtectionMethod.None;
                var info = new O3ERepositoryInfo
                {
                    DisplayName = Configuration.DisplayName,
                    HostName = _server.Configuration.HostName,
                    LowLevelConfiguration = Configuration.LowLevelConfiguration,
                    RepositoryStatus = Status,
                    IsRepositoryFrozen = IsFrozen,
                    ProtectionMethod = coreProtectionMethod,
                    VersionInfo = ServerVersionInfo,
                    Id = Id,
                    ServerId = Configuration.ServerId,
                    MaxConcurrentOperations = Configuration.MaxConcurrentOperations,
                    PathOnServer = Configuration.PathOnServer,
                    Comment = Configuration.Comment
                };
                return info;                
            }
        }

        /// <summary>
        /// Full info including sizes and percentages. Used, free and percent figures all come from
        /// one statistics value, except that PercentFreeSpace, PercentUsedSpace and Statistics each
        /// fetch statistics again.
        /// </summary>
        public O3ERepositoryInfo RepositoryInfo
        {
            get
            {
                O3ERepositoryStatistics statistics = NativeStatisticsOrDefaults;
                O3ERepositoryCoreSecurityInfo sec = ReadCoreSecurityInfo();
                CoreProtectionMethod coreProtectionMethod = sec != null ? sec.CoreProtectionMethod : CoreProtectionMethod.None;
                var info = new O3ERepositoryInfo
                {
                    DisplayName = Configuration.DisplayName,
                    HostName = _server.Configuration.HostName,
                    LowLevelConfiguration = Configuration.LowLevelConfiguration,
                    NumberOfFiles = statistics.NumberOfFiles,
                    TotalSize = statistics.PhysicalCapacity,
                    UsedSpace = statistics.PhysicallyUsed,
                    FreeSpace = statistics.PhysicalCapacity - statistics.PhysicallyUsed,
                    PercentFreeSpace = PercentFreeSpace,
                    PercentUsedSpace = PercentUsedSpace,
                    RepositoryStatus = Status,
                    IsRepositoryFrozen = IsFrozen,
                    ProtectionMethod = coreProtectionMethod,
                    CompressionRatio = Statistics.CompressionRatio,
                    VersionInfo = ServerVersionInfo,
                    Id = Id,
                    ServerId = Configuration.ServerId,
                    MaxConcurrentOperations = Configuration.MaxConcurrentOperations,
                    PathOnServer = Configuration.PathOnServer,
                    Comment = Configuration.Comment
                };
                return info;
            }
        }

        public O3EServerVersionInfo ServerVersionInfo
        {
            get { return _server.VersionInfo; }
        }

        public O3EPluginVersionInfo PluginVersionInfo
        {
            get { return O3ELibrary.GetInstance().LibraryVersionInfo; }
        }

        public O3ERepositoryStatistics NativeO3EStatistics
        {
            get { return NativeStatisticsOrDefaults; }
        }

        public IO3ESession Session { get { return _server.Session; } }

        public O3ERepositoryPath RepositoryPath { get { return Configuration.PathOnServer; } }

        /// <summary>
        /// Null until a mount or reinitialize succeeds, and reset to null by CloseSession; many
        /// members dereference it without a check.
        /// </summary>
        public IO3EVolumeSnapshotRegistry VolumeSnapshotRegistry { get; private set; }

        /// <summary>
        /// Replaced on every InitializeSession, disposed and nulled by CloseSession, and recreated
        /// by ReinitializeAllNativeConnections if missing.
        /// </summary>
        public IO3EMetadataCachingService MetadataCachingService { get; private set; }

        public O3ECredentials Credentials { get { return _server.Configuration.O3ECredentials; } }

        public override bool EnableDedupe { get { return false; } }

        public override bool EnableCompression { get { return false; } }

        public override bool SupportsEncryption { get { return true; } }
        
        public ServerState ServerState
        {
            get
            {
                return _server.ServerState;
            }
        }

        /// <summary>
        /// Must be true, together with Online status, before Statistics reports compression and
        /// deduplication ratios.
        /// </summary>
        public bool Maintained { get; set; }

        /// <summary>
        /// Lists info for at most two groups, the default and the encrypted one, skipping whichever
        /// is null. Any exception from a group propagates, which VerifyAvailability relies on to
        /// detect an unreachable host. Returns an empty list unless there is a session and a
        /// registry and the status is Online.
        /// </summary>
        public IEnumerable<O3EStorageGroupInfo> StorageGroupsInfo
        {
            get
            {
                var storageGroupsInfo = new List<O3EStorageGroupInfo>();
                if (Session != null && VolumeSnapshotRegistry != null && Status == RepositoryStatus.Online)
                {
                    var snapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry;
                    IO3EStorageGroupInternal[] storageGroups = { snapshotRegistryInternal.DefaultStorageGroup, snapshotRegistryInternal.EncryptedStorageGroup };
                    storageGroupsInfo.AddRange(storageGroups
                        .Where(x => x != null)
                        .Select(storageGroup => storageGroup.GetStorageGroupInfo()));
                }
                return storageGroupsInfo;
            }
        }

        /// <summary>
        /// Same selection as StorageGroupsInfo, but a group whose info call throws O3EException is
        /// logged and replaced by an entry carrying only its name. Its numeric fields are left at
        /// their defaults, so averages over the list still complete.
        /// </summary>
        public IEnumerable<O3EStorageGroupInfo> StorageGroupsInfoOrDefaults
        {
            get
            {
                var storageGroupsInfo = new List<O3EStorageGroupInfo>();
                if (Session != null && VolumeSnapshotRegistry != null && Status == RepositoryStatus.Online)
                {
                    var snapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry;
                    IO3EStorageGroupInternal[] storageGroups = {snapshotRegistryInternal.DefaultStorageGroup, snapshotRegistryInternal.EncryptedStorageGroup};
                    foreach (IO3EStorageGroupInternal storageGroup in storageGroups.Where(x => x != null))
                    {
                        O3EStorageGroupInfo info;

                        try
                        {
                            info = storageGroup.GetStorageGroupInfo();
                        }
                        catch (O3EException ex)
                        {
                            _logger.ErrorException(ex, "Cannot get info for storage group {0}", storageGroup.Name);
                            info = new O3EStorageGroupInfo
                            {
                                Name = storageGroup.Name
                            };
                        }
                        storageGroupsInfo.Add(info);
                    }
                }
                return storageGroupsInfo;
            }
        }

        /// <summary>
        /// Feeds RefreshSeconds-based statistics refresh with the 120-second constant.
        /// </summary>
        protected override Int32 StatisticsRefreshSeconds { get { return StatisticsRefreshSecondsValue; } }

        /// <summary>
        /// Falls back to a zeroed statistics object when NativeStatistics is null, e.g. after
        /// GetNativeStatistics failed. The capacity and percentage members therefore never see
        /// null.
        /// </summary>
        private O3ERepositoryStatistics NativeStatisticsOrDefaults
        {
            get { return NativeStatistics ?? new O3ERepositoryStatistics(); }
        }

        /// <summary>
        /// Silently does nothing unless Online, so a caller cannot tell a skipped write from a
        /// completed one.
        /// </summary>
        public void UpdateCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo)
        {
            if (Status == RepositoryStatus.Online)
                VolumeSnapshotRegistry.WriteCoreSecurityInfo(securityInfo);
        }

        /// <summary>
        /// Changes only the in-memory configuration; unlike SetStatusFrozen it does not call
        /// UpdateConfiguration.
        /// </summary>
        public void SetRepositoryName(string newName)
        {
            Configuration.DisplayName = newName;
        }

        /// <summary>
        /// Returns early with zero snapshots, which leaves Status untouched and avoids dividing by
        /// zero below. Otherwise Status is switched to VerificationInProgress for the duration and
        /// restored even if verification throws or is cancelled.
        /// </summary>
        public void VerifyIntegrity(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            ulong snapshotsCount = VolumeSnapshotRegistry.SnapshotCount;
            if (snapshotsCount == 0)
                return;

            RepositoryStatus oldStatus = Status;
            Status = RepositoryStatus.VerificationInProgress;

            // Each verified snapshot is worth an equal share of 100: with 4 snapshots a share is
            // 25, so done = 3 reports 75 of 100.
            double percentsPerSnap = 100.0/snapshotsCount;
            try
            {
                VolumeSnapshotRegistry.VerifyIntegrity(cancellationToken, (done, total) =>
                {
                    if (progressCallback != null)
                        progressCallback((uint) (done * percentsPerSnap), 100);
                });
            }
            finally
            {
                Status = oldStatus; // set Status to 'un-Verifying' status to allow further operations with repository
            }
        }

        /// <summary>
        /// Unlike VerifyIntegrity there is no zero-snapshot shortcut; status is swapped and
        /// restored the same way.
        /// </summary>
        public void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            RepositoryStatus oldStatus = Status;
            Status = RepositoryStatus.VerificationInProgress;
            try
            {
                var doneSoFar = 0UL;
                // Each reported done is added to a running total that the lambda captures. With
                // total 200 and callbacks of 50 then 30, doneSoFar becomes 80 and the report is
                // ceiling(80 / 200 * 100) = 40 of 100. Progress is accumulated only while a
                // callback is supplied.
                VolumeSnapshotRegistry.VerifyReadingData(cancellationToken, (done, total) =>
                {
                    if (progressCallback != null)
                    {
                        doneSoFar += done;
                        var percentage = (1.0 * doneSoFar / total * 100);
                        progressCallback((uint)Math.Ceiling(percentage), 100);
                    }
                });
            }
            finally
            {
                Status = oldStatus; // set Status to 'un-Verifying' status to allow further operations with repository
            }
        }

        /// <summary>
        /// Sets Offline first, then asks the registry to release its native handles while keeping
        /// loaded snapshots. VolumeSnapshotRegistry itself stays assigned, which is what lets
        /// ReinitializeAllNativeConnections take its cheaper reinitialize path afterwards. Does
        /// nothing beyond the status change if there is no registry.
        /// </summary>
        public void DropAllNativeConnectionsIfAny()
        {
            Status = RepositoryStatus.Offline;
            IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistryInternal=null;
            if (VolumeSnapshotRegistry != null)
            {
                volumeSnapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry;
            }
            try
            {
                // drop native facilities, but preserve in-memory representation
                if (volumeSnapshotRegistryInternal != null)
                {
                    volumeSnapshotRegistryInternal.DropUnderlyingStuffWithoutUnloadingSnapshots();
                }
            }
            catch(Exception e)
            {
                _logger.ErrorException(e, "Failed to drop underlying facilities/session");
                Status = RepositoryStatus.Offline;
                throw;
            }

        }

        /// <summary>
        /// Needs _server.Session to be usable. A missing metadata cache is recreated first. An
        /// existing registry is reattached to the current session without reloading snapshots; with
        /// no registry, a new one is built with storage-group creation disabled. Any failure leaves
        /// Offline and rethrows.
        /// </summary>
        public void ReinitializeAllNativeConnections()
        {
            Status = RepositoryStatus.Initializing;
            try
            {
                if (MetadataCachingService == null)
                {
                    MetadataCachingService = _metadataCachingServiceFactory.Create(Id.ToString(), Configuration.PathOnServer);
                }

                IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistryInternal =null;
                if (VolumeSnapshotRegistry != null)
                {
                    volumeSnapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry;
                }
                
                if (volumeSnapshotRegistryInternal != null)
                {
                    // just reinitialize underlying facilities, do not load snapshots to save metadata cache
                    volumeSnapshotRegistryInternal.ReInitializeWithoutReloadingSnapshots(Session);
                }
                else
                {
                    // reinitialize underlying facilities, also load snapshots to memory for the first time
                    VolumeSnapshotRegistry = _volumeSnapshotRegistryFactory.Create(Session, this, _coreId, MetadataCachingService, false);
                }
                Status = RepositoryStatus.Online;
            }
            catch(Exception e)
            {
                _logger.ErrorException(e, "Failed to re-initialize underlying facilities");
                Status = RepositoryStatus.Offline;
                throw;
            }
        }

        /// <summary>
        /// Drops and then rebuilds the native connections. If either step fails, connections are
        /// dropped again so the repository ends Offline with no half-open native state before the
        /// error is rethrown.
        /// </summary>
        public void Reanimate()
        {
            try
            {
                DropAllNativeConnectionsIfAny();
                ReinitializeAllNativeConnections();
            }
            catch(Exception)
            {
                DropAllNativeConnectionsIfAny();
                throw;
            }
        }

        /// <summary>
        /// The loaded images and the maintenance flag are ignored; this does exactly what the
        /// parameterless overload does.
        /// </summary>
        public void Reanimate(IList<IVolumeImage> imagesInMemory, bool willRunMaintenance)
        {
            Reanimate();
        }

        public void VerifyRepositoryAlive()
        {
            VerifyAvailability();
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning null when not Online, naming the
        /// current status in the message.
        /// </summary>
        public O3EVersionInfo GetSnapshotVersionInfo(string snapshotName)
        {
            if (Status == RepositoryStatus.Online)
            {
                O3EVersionInfo info = VolumeSnapshotRegistry.GetSnapshotVersionInfo(snapshotName);
                return info;
            }
            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Cannot get snapshot version info while repository has '{0}' status", Status));
        }


        /// <summary>
        /// Looks up a cached replication bitmap for this agent, volume driver and epoch; see
        /// GetTemporaryCachedBitmap for the file naming and the empty-bitmap fallback.
        /// </summary>
        public IBitmap GetVolumeSnapshotTransferredBlocks(Guid agentId, Guid volumeDriverId, UInt32 epoch)
        {
            IBitmap transferredBitmap = GetTemporaryCachedBitmap(agentId, volumeDriverId, epoch, Configuration.LowLevelConfiguration.ReplicationIndividualBitmapCachePath);
            return transferredBitmap;
        }

        /// <summary>
        /// Same lookup in the relocation cache folder, with previousEpoch as the final part of the
        /// cache file name.
        /// </summary>
        public IBitmap GetVolumeSnapshotMigratedBlocks(Guid agentId, Guid volumeDriverId, UInt32 epoch, UInt32 previousEpoch)
        {
            IBitmap snapshotMigratedBitmap = GetTemporaryCachedBitmap(agentId, volumeDriverId, epoch, Configuration.LowLevelConfiguration.RelocationIndividualBitmapCachePath, previousEpoch);
            return snapshotMigratedBitmap;
        }

        /// <summary>
        /// Casts the registry without a status or null check, so it requires a mounted repository.
        /// </summary>
        public void SetEncryptionPassphrase(string passphrase)
        {
            var volumeSnapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
            volumeSnapshotRegistryInternal.SetStorageGroupPassphrase(passphrase);
        }

        /// <summary>
        /// Clears the frozen flag in configuration and moves toward offline before touching
        /// content. Content is removed only when deleteContent is true, and containers only when
        /// both flags are true. The local metadata cache is deleted even when there is no session.
        /// Unmount then closes everything and leaves the repository Locked.
        /// </summary>
        public void Delete(bool deleteContent, bool deleteContainers)
        {
            SetStatusFrozen(false);
            Status = RepositoryStatus.MovingToOfflineState;

            if (VolumeSnapshotRegistry != null && Session != null)
            {
                // Removes the online marker explicitly and logs the deletion before snapshots are
                // deleted, while the registry and session are still known to exist.
                MarkRepositoryOffline();
                LogDeletedAction();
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
                _logger.Debug("An attempt was made to cleanup O3E repository when session was already disposed. Will not do this.");
            }

            if (MetadataCachingService != null)
            {
                MetadataCachingService.DeleteMetadataCache();
            }
            Unmount();
        }

        /// <summary>
        /// Reports progress as 0 of 1 then 1 of 1. A newly created repository gets its storage
        /// groups created during session setup. VerifyAvailability then confirms the session, the
        /// storage groups and the snapshot directories before the mount is logged; a failure there
        /// leaves the repository Offline and aborts the mount.
        /// </summary>
        public override void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress)
        {
            _logger.Trace("Trying to mount an O3E repository {0}", Name);

            progress(0, 1);
            InitializeSession(false, jobRequest.IsNewlyCreatedRepository);
            VerifyAvailability();
            LogMountedAction();
            progress(1, 1);
        }

        public override void Unmount()
        {
            lock (_repositoryActionLock)
            {
                // Locked marks an already unmounted repository, so a second Unmount only logs.
                if (Status != RepositoryStatus.Locked)
                {
                    _logger.Trace("Trying to unmount an O3E repository {0}", Name);

                    LogUnmountedAction();
                    // The usage log entry is written and the status moves to MovingToOfflineState
                    // before CloseSession, while the registry is still present. Once the session
                    // is closed, the marker handler for Locked finds no registry and only warns.
                    Status = RepositoryStatus.MovingToOfflineState;
                    CloseSession();
                    Status = RepositoryStatus.Locked; //special status to restore locked repo as unmounted.
                }
                else
                {
                    _logger.Trace("Repository '{0}' is already has '{1}' state", Name, Status);
                }
            }
        }

        public override void VerifyRepositoryLocations()
        {
            VerifyAvailability();
        }

        /// <summary>
        /// Unlike VerifyRepositoryLocations, this refuses to run unless Online and throws a
        /// localized InvalidOperationException with the name and status.
        /// </summary>
        public override void VerifyRecoveryPointsFileSystem()
        {
            if(Status!=RepositoryStatus.Online)
                throw new InvalidOperationException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CannotVerifyAvailabilityOfRepositoryBecauseItHasIncorrectStatus, Name, Status));
            VerifyAvailability();
        }



        /// <summary>
        /// Records the agent's display name under the "agent" metadata key before creating the
        /// builder, which is where GetAgentDisplayName later reads it from. The O3E builder is
        /// wrapped in the generic builder interface.
        /// </summary>
        public override IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters)
        {
            var agentAssociation = new AgentAssociation {AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId};
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);

            IO3EVolumeSnapshotBuilder O3EVolumeSnapshotBuilder = _volumeSnapshotBuilderFactory.CreateBaseSnapshot(VolumeSnapshotRegistry, builderParameters);

            return new O3EBasedVolumeSnapshotBuilder(O3EVolumeSnapshotBuilder);
        }

        // This repository builds no direct-to-target snapshots (nor does its volume snapshot's CreateIncrementalDirectToTarget).
        public override IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            // Callers must choose CreateVolumeSnapshotBuilder or CreateVolumeSnapshotRawBuilder
            // for this repository type.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the same agent association as CreateVolumeSnapshotBuilder. The staging-area flag
        /// selects the replication builder; otherwise a raw builder is created.
        /// </summary>
        public override IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea)
        {
            var agentAssociation = new AgentAssociation { AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId };
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(builderParameters.AgentId, "agent", agentAssociation);

            IO3EVolumeSnapshotRawBuilder O3EVolumeSnapshotBuilder;
            if (createInStagingArea)
                O3EVolumeSnapshotBuilder = _volumeSnapshotBuilderFactory.CreateSnapshotReplication(VolumeSnapshotRegistry, builderParameters);
            else
                O3EVolumeSnapshotBuilder = _volumeSnapshotBuilderFactory.CreateSnapshotRaw(VolumeSnapshotRegistry, builderParameters);

            return new O3EBasedVolumeSnapshotRawBuilder(O3EVolumeSnapshotBuilder);
        }

        /// <summary>
        /// Returns an empty string when not Online or when no association was ever written for the
        /// agent.
        /// </summary>
        public override string GetAgentDisplayName(Guid agentId)
        {
            AgentAssociation agentAssociation = null;
            if (Status == RepositoryStatus.Online)
                agentAssociation = VolumeSnapshotRegistry.ReadAgentCustomMetadata<AgentAssociation>(agentId, "agent");
            if (agentAssociation != null)
                return agentAssociation.AgentDisplayName;
            return string.Empty;
        }

        /// <summary>
        /// Yields default(T) rather than throwing when not Online, so callers must treat a default
        /// as possibly meaning unavailable.
        /// </summary>
        public override T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            if (Status == RepositoryStatus.Online)
                return VolumeSnapshotRegistry.ReadAgentCustomMetadata<T>(agentId, name);
            return default(T);
        }

        /// <summary>
        /// Has no status check, unlike the read; with no registry this fails on the null reference.
        /// </summary>
        public override void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            VolumeSnapshotRegistry.WriteAgentCustomMetadata(agentId, name, value);
        }

        /// <summary>
        /// This repository reports no storages to check, whatever performFullCheck says.
        /// </summary>
        public override IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck)
        {
            return new List<Guid>();
        }

        /// <summary>
        /// Raises a low-space event only when free space lies strictly between the required and
        /// recommended thresholds. Above recommended nothing is needed, and at or below required
        /// this method stays silent. Events are throttled to one per MinimalWarningRefreshTime
        /// hour: a check 30 minutes after the last event is skipped, one 61 minutes later fires and
        /// resets the timestamp.
        /// </summary>
        public void CheckRepositoryFreeSpace(UInt64 physicalCapacity, UInt64 physicallyUsed)
        {
            UInt64 requiredFreeSpace = O3EFreeSpaceRequirements.GetRequiredFreeSpace(physicalCapacity);
            UInt64 recommendedFreeSpace = O3EFreeSpaceRequirements.GetRecommendedFreeSpace(physicalCapacity);
            UInt64 currentFreeSpace = physicalCapacity - physicallyUsed;

            if (currentFreeSpace > requiredFreeSpace && currentFreeSpace < recommendedFreeSpace)
            {
                if (DateTime.Now.Subtract(TimeSpan.FromHours(MinimalWarningRefreshTime)) > _repositoryFreeSpaceCheckTime)
                {
                    EventGenerator.GenerateEvent<R3RepositoryLowDiskFreeSpaceEvent, R3RepositoryEventDetailsInfo>(
                        new R3RepositoryEventDetailsInfo(Id, Name));

                    _repositoryFreeSpaceCheckTime = DateTime.Now;
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Proves write access end to end: the registry is rebuilt if missing, then a probe file is
        /// created in the snapshots directory of the default device, written, flushed and deleted.
        /// A leftover probe from an earlier run is removed first so CreateFile starts clean.
        /// </summary>
        public void VerifyConnectionAlive()
        {
            try
            {
                if (VolumeSnapshotRegistry == null)
                {
                    ReinitializeAllNativeConnections();
                }

                IO3EDeviceInternal defaultDevice = ((IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry).DefaultDevice;
                String snapshotsDirPath = O3EPath.BuildSnapshotsDirectoryPath(defaultDevice, O3ERepositoryId.Build(_coreId, Id));
                String woodpeckerPath = O3EPath.Combine(snapshotsDirPath, "woodpecker");
                if (defaultDevice.FileExists(woodpeckerPath))
                    defaultDevice.DeleteFile(woodpeckerPath);

                using (INativeO3EFileWrapper file = defaultDevice.CreateFile(woodpeckerPath))
                {
                    Replay.Common.O3E.Contracts.O3EFileSystem.IFile writable = file.GetWritableFile();
                    writable.Write(0, (UInt32)TestFileData.Length, TestFileData);
                    writable.Flush();
                }

                defaultDevice.DeleteFile(woodpeckerPath);
            }
            catch(O3EException ex)
            {
                // Missing file or path, missing credentials and aborted operations mark the
                // repository Offline and surface as a RepositoryException without the O3E details.
                if(ex.ErrorCode == ErrorCode.VFS_File_Not_Found || ex.ErrorCode == ErrorCode.VFS_Path_Not_Found || ex.ErrorCode==ErrorCode.VFS_No_Creds || ex.ErrorCode==ErrorCode.VFS_Operation_Aborted)
                {
                    Status = RepositoryStatus.Offline;
                    throw new RepositoryException();
                }

                // A full device still counts as reachable, so the status is left as is and no
                // error is raised.
                if (ex.ErrorCode == ErrorCode.VFS_No_Disk_Space)
                    return;

                Status = RepositoryStatus.Offline;
                throw;
            }
            catch(Exception)
            {
                Status = RepositoryStatus.Offline;
                throw;
            }
        }

        /// <summary>
        /// Checks in order that a session exists, that the server answers a storage group query,
        /// and that the snapshot directories are reachable. Any failure, including the exceptions
        /// thrown here, sets Offline before rethrowing.
        /// </summary>
        public void VerifyAvailability()
        {
            try
            {
                if (Session == null)
                {
                    string message = SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.O3ESessionIsNotInitializedRepoIsDown,
                        _server.Configuration.HostName, Name);
                    throw new RepositoryUnavailableException(message, RepositoryStatus.Offline);
                }

                try
                {
                    Session.GetStorageGroups();

                    // Reading the first group's info also forces a StorageGroupsInfo call, which
                    // throws if a group cannot be queried and so falls into the unreachable-host
                    // path.
                    var info = StorageGroupsInfo.FirstOrDefault();
                    if (info != null)
                        _logger.Trace("Got storage group info successfully for '{0}'", info.Name);
                }
                catch (Exception e)
                {
                    string message = SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.RepositoryHostIsNotReachable,
                        _server.Configuration.HostName);
                    throw new RepositoryUnavailableException(message, Name, RepositoryStatus.Offline, e);
                }

                // Reached only after the session check, but the registry cast assumes a mount has
                // created it.
                var volumeSnapshotRegistryInternal = (IO3EVolumeSnapshotRegistryInternal) VolumeSnapshotRegistry;
                volumeSnapshotRegistryInternal.VerifySnapshotsDirectoriesAvailability(false);
            }
            catch (Exception)
            {
                Status = RepositoryStatus.Offline;
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
        protected override void Dispose(bool disposing)
        {
            // Only the managed path does work, and _disposed makes repeated calls no-ops.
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

        

        protected override void PopulateRepositoryOptimizationInfo(RepositoryInfo repositoryInfo)
        {
            repositoryInfo.OptimizationState = RepositoryOptimizationState.NoDataToPerformAnyoptimization;
        }

        /// <summary>
        /// Persists immediately, so the frozen flag survives restarts; GetStatusFrozen reads the
        /// same configuration value back.
        /// </summary>
        protected override void SetStatusFrozen(bool value)
        {
            Configuration.IsFrozen = value;
            UpdateConfiguration();
        }

        /// <summary>
        /// Builds statistics from the default device's physical capacity and use, then sums ingest,
        /// file, node, size and throughput counters over the non-null storage groups. The
        /// free-space check runs on every successful refresh. Any failure, including a null
        /// registry, is logged, sets Offline and returns null, which NativeStatisticsOrDefaults
        /// turns into zeros.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        protected override O3ERepositoryStatistics GetNativeStatistics()
        {
            try
            {
                var snapshotRegistryInternal = ((IO3EVolumeSnapshotRegistryInternal)VolumeSnapshotRegistry);
                IO3EStorageGroupInternal[] storageGroups = { snapshotRegistryInternal.DefaultStorageGroup, snapshotRegistryInternal.EncryptedStorageGroup };
                O3EDeviceInfo deviceInfo = snapshotRegistryInternal.DefaultDevice.GetDeviceInfo();
                var statistics = new O3ERepositoryStatistics {
                                              PhysicalCapacity = deviceInfo.PhysicalCapacity,
                                              PhysicallyUsed = deviceInfo.PhysicalUsed
                                          };
                foreach (var storageGroupStatistics in storageGroups
                    .Where(storageGroup => storageGroup != null)
                    .Select(storageGroup => storageGroup.GetStorageGroupInfo()))
                {
                    statistics.BytesIngested += storageGroupStatistics.BytesIngested;
                    statistics.NumberOfFiles += storageGroupStatistics.NumberOfFiles;
                    statistics.NumberOfNodes += storageGroupStatistics.NumberOfNodes;
                    statistics.BytesPostDedupe += storageGroupStatistics.BytesPostDedupe;
                    statistics.BytesPostCompression += storageGroupStatistics.BytesPostCompression;
                    statistics.BytesPostEncryption += storageGroupStatistics.BytesPostEncryption;
                    statistics.ReadThroughput += storageGroupStatistics.ReadThroughput;
                    statistics.WriteThroughput += storageGroupStatistics.WriteThroughput;
                }

                CheckRepositoryFreeSpace(statistics.PhysicalCapacity, statistics.PhysicallyUsed);

                return statistics;
            }
            catch(Exception ex)
            {
                _logger.ErrorException(ex, "Could not get statistics from an O3E device");
                Status = RepositoryStatus.Offline;
                return null;
            }
        }

        /// <summary>
        /// Adds O3E type, name and check state on top of the base summary.
        /// </summary>
        protected override void PopulateRepositorySummaryInfo(RepositorySummaryInfo repositorySummary)
        {
            base.PopulateRepositorySummaryInfo(repositorySummary);
            repositorySummary.RepositoryType = RepositoryType.O3E;
            repositorySummary.Specification = new RepositorySpecification
            {
                Name = Name
            };
            repositorySummary.RepositoryCheckState = Configuration.RepositoryCheckState;
            repositorySummary.RepositoryName = Name;
        }

        /// <summary>
        /// Rebuilds the repository's own session state from scratch. Existing registry and cache
        /// are closed first, passing through MovingToOfflineState and Locked so the offline marker
        /// is handled. If the shared server is offline or in error, its session is restarted before
        /// anything else. With ignoreErrors, an O3EException, direct or as inner exception, leaves
        /// the repository Offline without throwing; every other failure is rethrown after marking
        /// Offline.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I catch what I want")]
        private void InitializeSession(Boolean ignoreErrors, Boolean createStorageGroups)
        {
            Status = RepositoryStatus.MovingToOfflineState;
            CloseSession();
            Status = RepositoryStatus.Locked;
            // The status moves from Locked on to Initializing and only reaches Online after the
            // registry is built, so the marker handler creates the online marker only on success.
            Status = RepositoryStatus.Initializing;

            if (_server.ServerState.IsOfflineOrError())
            {
                try
                {
                    _server.CloseSession();
                    _server.InitializeSession();
                }
                catch(Exception)
                {
                    Status = RepositoryStatus.Offline;
                    // A failed server restart is reported as a mount failure naming the repository
                    // and host.
                    throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, O3ELocalization.FailedToMountRepositoryServiceIsInErrorState, Name, _server.Configuration.HostName));
                }
            }

            try
            {
                MetadataCachingService = _metadataCachingServiceFactory.Create(Id.ToString(), Configuration.PathOnServer);

                _logger.Trace("Trying to create a session related to the repository {0}", Name);
                _rootFolderPath = GetRepositoryRootFolderPath();
                VolumeSnapshotRegistry = _volumeSnapshotRegistryFactory.Create(Session, this, _coreId, MetadataCachingService, createStorageGroups);
                Status = RepositoryStatus.Online;
            }
            catch(Exception ex)
            {
                Status = RepositoryStatus.Offline;
                if(ex is O3EException || ex.InnerException is O3EException)
                {
                    if (!ignoreErrors)
                        throw;
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Disposes the registry before the metadata cache it was created with, and nulls both so
        /// later checks see a closed session.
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
        /// Writes to the repository's usage log on the storage only when Online, so a failed mount
        /// leaves no mount entry.
        /// </summary>
        private void LogMountedAction()
        {
            if (Status == RepositoryStatus.Online)
            {
                VolumeSnapshotRegistry.AppendRepositoryUsageLog(String.Format(CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was mounted by Core '{3}'", DateTime.UtcNow, Id, Name, _coreId));
            }
        }

        private void LogUnmountedAction()
        {
            if (VolumeSnapshotRegistry != null && Session != null)
            {
                VolumeSnapshotRegistry.AppendRepositoryUsageLog(String.Format(CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was unmounted by Core '{3}'", DateTime.UtcNow, Id, Name, _coreId));
            }
        }

        private void LogDeletedAction()
        {
            if (VolumeSnapshotRegistry != null && Session != null)
            {
                VolumeSnapshotRegistry.AppendRepositoryUsageLog(String.Format(CultureInfo.InvariantCulture, "{0} - Repository '{1}' name '{2}' was deleted from Core '{3}'", DateTime.UtcNow, Id, Name, _coreId));
            }
        }

        /// <summary>
        /// Returns the string value of a fixed HKLM registry entry, or null if the key is missing.
        /// A value that is not a string makes the cast throw InvalidCastException.
        /// </summary>
        private static String GetRepositoryRootFolderPath()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\TorritixRDSSvc\Parameters\Environment"))
            {
                if (regKey != null)
                {
                    object value = regKey.GetValue("DELLRDASVC_VOLUME");
                    return (String) value;
                }
                return null;
            }
        }

         /// <summary>
         /// Skips creation with a warning when the registry or session is gone instead of failing
         /// the status change.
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
        
        /// <summary>
        /// Same guard as MarkRepositoryOnline, so deleting the marker after CloseSession only logs
        /// a warning.
        /// </summary>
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
        /// Online creates the marker; MovingToOfflineState and Locked delete it; any other status
        /// leaves it alone. Permission and disk-space errors are logged and swallowed so a
        /// read-only or full device does not block the status change; other O3E errors propagate to
        /// whoever changed the status.
        /// </summary>
        private void RepositoryStatusChangedHandler(object sender, RepositoryStatusChangedEventArgs e)
        {
            try
            {
                switch (e.NewStatus)
                {
                    case RepositoryStatus.Online:
                        MarkRepositoryOnline();
                        break;
                    case RepositoryStatus.MovingToOfflineState:
                    case RepositoryStatus.Locked:
                        MarkRepositoryOffline();
                        break;
                }
            }
            catch (O3EException ex)
            {
                if (ex.ErrorCode == ErrorCode.VFS_No_Permission)
                {
                    String message = "Could not change repository online marker. Repository current status read only.";
                    _logger.ErrorException(ex, message);
                }
                else if (ex.ErrorCode == ErrorCode.VFS_No_Disk_Space)
                {
                    String message = "Could not change repository online marker. No free space available.";
                    _logger.ErrorException(ex, message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when not Online; callers map that to CoreProtectionMethod.None.
        /// </summary>
        private O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo()
        {
            return Status == RepositoryStatus.Online ? VolumeSnapshotRegistry.ReadCoreSecurityInfo() : null;
        }

        /// <summary>
        /// The cache file name joins agent, driver, epoch and previousEpoch with '#': agent A,
        /// driver D, epoch 7 and the default previousEpoch 0 give "A#D#7#0". A missing folder or
        /// file yields the empty sparse bitmap instead of an error.
        /// </summary>
        private static IBitmap GetTemporaryCachedBitmap(Guid agentId, Guid volumeDriverId, UInt32 epoch, String bitmapLocationPath, UInt64 previousEpoch = 0)
        {
            IBitmap bitmap = new SparseBitmap(0);

            String cachePath = bitmapLocationPath;
            if (Directory.Exists(cachePath))
            {
                var fileName = String.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", agentId, volumeDriverId, epoch);
                fileName = fileName + @"#" + previousEpoch;
                String cachedFilePath = Path.Combine(cachePath, fileName);
                if (File.Exists(cachedFilePath))
                {
                    // The writer is created only for its disposal step, which fills the bitmap
                    // from the cached file.
                    using (new BitmapWriterWithOnDiskCaching(bitmap, 8192, cachedFilePath, 0, null))
                    {
                        // do nothing, dispose function loads cache
                    }
                }
                else
                {
                    _logger.Debug("Bitmap file '{0}' does not exist", cachedFilePath);
                }
            }
            return bitmap;
        }

        #endregion
    }
}
