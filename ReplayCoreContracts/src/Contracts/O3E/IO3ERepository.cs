/*
 * Declares what the Core can ask of one O3E repository, on top of IRepository and
 * IOcarinaRepository. It covers the repository's name, paths, configuration, status and space
 * figures, the O3E server and plugin versions, its credentials and feature switches. It also
 * covers the operations to mount, unmount, reanimate and verify it. Volume snapshots are reached
 * through VolumeSnapshotRegistry and made through the two builder methods, while per-agent data
 * goes through the custom metadata pair. IO3ERepositoryFactory.Create returns objects of this
 * type, and IO3ERepositoryService.Repositories holds them keyed by Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E
{
    public interface IO3ERepository : IRepository, Replay.Core.Contracts.Repositories.IOcarinaRepository
    {
        string Name { get; }
        string RootFolderPath { get; }
        O3ERepositoryConfiguration Configuration { get; }
        RepositoryStatus Status { get; }
        /// <summary>
        /// This is the only property with a setter, so callers may switch loading snapshots from
        /// the fast cache on or off. Every other property here is read-only.
        /// </summary>
        bool CanLoadSnapshotsFromFastCache { get; set; }
        ulong TotalCapacity { get; }
        ulong TotalAvailable { get; }
        double PercentFreeSpace { get; }
        double PercentUsedSpace { get; }
        RepositoryStats Statistics { get; }
        O3ERepositoryInfo RepositoryInfoLight { get; }
        O3ERepositoryInfo RepositoryInfo { get; }
        O3EServerVersionInfo ServerVersionInfo { get; }
        O3EPluginVersionInfo PluginVersionInfo { get; }
        O3ERepositoryStatistics NativeO3EStatistics { get; }
        O3ERepositoryPath RepositoryPath { get; }
        IO3EVolumeSnapshotRegistry VolumeSnapshotRegistry { get; }
        IO3EMetadataCachingService MetadataCachingService { get; }
        O3ECredentials Credentials { get; }
        bool EnableDedupe { get; }
        bool EnableCompression { get; }
        bool SupportsEncryption { get; }
        ServerState ServerState { get; }
        IEnumerable<O3EStorageGroupInfo> StorageGroupsInfo { get; }
        IEnumerable<O3EStorageGroupInfo> StorageGroupsInfoOrDefaults { get; }
        void SetRepositoryName(string newName);
        /// <summary>
        /// VerifyIntegrity and VerifyReadingData each take a cancellation token and report progress
        /// through a callback that receives two uint values.
        /// </summary>
        void VerifyIntegrity(CancellationToken cancellationToken, Action<uint, uint> progressCallback);
        void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback);
        void Reanimate();
        /// <summary>
        /// This overload takes the volume images already held in memory and whether maintenance
        /// will run. The parameterless overload above takes neither.
        /// </summary>
        void Reanimate(IList<IVolumeImage> imagesInMemory, bool willRunMaintenance);
        /// <summary>
        /// Like VerifyConnectionAlive and VerifyAvailability, it returns nothing, so a failed check
        /// has to reach the caller by some route other than a return value, such as an exception.
        /// </summary>
        void VerifyRepositoryAlive();
        O3EVersionInfo GetSnapshotVersionInfo(string snapshotName);
        IBitmap GetVolumeSnapshotTransferredBlocks(Guid agentId, Guid volumeDriverId, uint epoch);
        /// <summary>
        /// GetVolumeSnapshotTransferredBlocks names one epoch, while this method also takes
        /// previousEpoch, so its result concerns a pair of epochs of the same agent and volume.
        /// </summary>
        IBitmap GetVolumeSnapshotMigratedBlocks(Guid agentId, Guid volumeDriverId, uint epoch, uint previousEpoch);
        void SetEncryptionPassphrase(string passphrase);
        void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress);
        void Unmount();
        void VerifyRepositoryLocations();
        void VerifyRecoveryPointsFileSystem();
        IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters);
        /// <summary>
        /// It differs from CreateVolumeSnapshotBuilder by returning a raw builder and by taking the
        /// createInStagingArea flag.
        /// </summary>
        IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea);
        string GetAgentDisplayName(Guid agentId);
        T ReadAgentCustomMetadata<T>(Guid agentId, string name);
        /// <summary>
        /// The value is keyed by agent id and name, and ReadAgentCustomMetadata looks it up by the
        /// same pair. The T the caller chooses decides the type it is read back as.
        /// </summary>
        void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value);
        IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck);
        /// <summary>
        /// The physical capacity and use come in as arguments rather than from TotalCapacity and
        /// TotalAvailable, so the caller supplies the figures that are checked.
        /// </summary>
        void CheckRepositoryFreeSpace(ulong physicalCapacity, ulong physicallyUsed);
        void VerifyConnectionAlive();
        void VerifyAvailability();
    }
}
