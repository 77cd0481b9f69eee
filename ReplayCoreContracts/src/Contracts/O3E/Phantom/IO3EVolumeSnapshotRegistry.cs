/*
 * Describes a per-repository store of volume snapshots. Snapshots are looked up by name, by
 * SnapshotIdentifier or by agent id, driver volume id and epoch, and custom agent metadata,
 * security and core info, a usage log and marker files are kept through the same object. Load and
 * the two verification calls take a CancellationToken and a progress callback. Two version values
 * come wrapped in Lazy, so each is produced on the first read of its Value. As an IDisposable, the
 * registry is released by its holder.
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
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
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
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.Phantom
{
    /// <summary>
    /// A new registry comes from IO3EVolumeSnapshotRegistryFactory.Create, and there is no call
    /// here to reopen one after Dispose.
    /// </summary>
    public interface IO3EVolumeSnapshotRegistry : IDisposable
    {
        // The snapshots of one repository, by agent, volume and epoch, and the repository-wide files beside them.
        O3ERepositoryId RepositoryId { get; }
        string RepositoryName { get; }
        /// <summary>
        /// SnapshotCount and SnapshotsSize are ulong, so neither can be negative or use -1 to
        /// signal an unknown value.
        /// </summary>
        ulong SnapshotCount { get; }
        ulong SnapshotsSize { get; }
        /// <summary>
        /// Lazy&lt;T&gt; runs its factory on the first read of Value and hands back the same result
        /// afterwards. Depending on the thread-safety mode it was built with, an exception from the
        /// factory may be cached and rethrown on every read.
        /// </summary>
        Lazy<O3EServerVersionInfo> ServerVersionInfo { get; }
        Lazy<O3EPluginVersionInfo> PluginVersionInfo { get; }
        void Load(CancellationToken cancellationToken, ProgressCallback progressCallback);
        IEnumerable<Guid> GetStoredAgents();
        /// <summary>
        /// The outer key is a Guid and the inner one a uint, the same types as the driverVolumeId
        /// and epoch that FindSnapshotByAgentIdDriverIdEpoch takes.
        /// </summary>
        IDictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>> GetAgentSnapshots(Guid agentId);
        /// <summary>
        /// The Find methods return the snapshot directly, with no bool or Try form, so how a miss
        /// shows (null or an exception) is up to the implementation and callers must handle it.
        /// </summary>
        IO3EVolumeSnapshot FindSnapshotByName(string snapshotName);
        IO3EVolumeSnapshot FindSnapshotByIdentifier(SnapshotIdentifier snapshotIdentifier);
        IO3EVolumeSnapshot FindSnapshotByAgentIdDriverIdEpoch(Guid agentId, Guid driverVolumeId, uint epoch);
        O3EVersionInfo GetSnapshotVersionInfo(string snapshotName);
        /// <summary>
        /// Nothing ties the T of a write to the T of a later read with the same agentId and name,
        /// so keeping them matched is the caller's job.
        /// </summary>
        T ReadAgentCustomMetadata<T>(Guid agentId, string name);
        void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value);
        O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo();
        void WriteCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo);
        void WriteCoreInfo(O3ERepositoryCoreInfo coreInfo);
        void WriteRepositoryAgentInfo(O3ERepositoryStoredAgentInfo agentInfo);
        void CleanUpRepositoryAgentInfo(Guid agentId);
        void AppendRepositoryUsageLog(string message);
        void CreateRepositoryOnlineMarkerFile();
        void DeleteRepositoryOnlineMarkerFile();
        void CreateAgentMigrationInProgressMarkerFile(Guid agentId);
        void DeleteAgentMigrationInProgressMarkerFile(Guid agentId);
        /// <summary>
        /// These two calls come as a pair, so a caller that makes the first should make the second
        /// on every path, including when the deletion in between throws.
        /// </summary>
        void NotifySnapshotDeletionStarted();
        void NotifySnapshotDeletionFinished();
        void VerifyIntegrity(CancellationToken cancellationToken, Action<string> resolveAndDelete, Action<uint, uint> progressCallback);
        void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback);
        void DeleteAllSnapshots();
        /// <summary>
        /// The id is a parameter, so nothing stops it from differing from this registry's
        /// RepositoryId.
        /// </summary>
        void DeleteContainers(O3ERepositoryId repositoryId);
    }
}
