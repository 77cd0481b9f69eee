/*
 * Both create methods follow the same order. They reject direct modes, resolve the agent's device,
 * build pipeline parameters (loading keys only for plain builds) and collect version info, and
 * only then fix where the snapshot goes. Base builders receive the opened epoch directory, the
 * snapshot identifier and the Incomplete flag. Incremental builders receive the blank made by the
 * previous snapshot, and the relocation builder also gets the previous epoch number. Results are
 * returned as object, so callers cast to the builder type they expect.
 */
using System;
using System.Globalization;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Implementation.O3E.Relocating;

namespace Replay.Core.Implementation.O3E.VolumeSnapshot
{
    /// <summary>
    /// The creation of the builders: a base snapshot gets a new epoch directory below the snapshots directory of
    /// its agent and volume; an incremental one is made from the blank that its (existing) previous snapshot
    /// creates. The create parameters choose the builder: Migration the relocation builder, Raw or Replication
    /// the raw builder, otherwise the plain builder.
    /// </summary>
    public partial class O3EVolumeSnapshotBuilderFactory
    {
        private object CreateBaseSnapshotInternal(IO3EVolumeSnapshotRegistryInternal registry, SnapshotIdentifier snapshot,
            O3EVolumeSnapshotCreateParameters createParameters)
        {
            // Runs first, so unsupported parameters fail before any device lookup or directory is
            // touched.
            CheckSupported(createParameters);
            var device = (IO3EDeviceInternal)registry.GetAgentRelatedDevice(snapshot.AgentId);
            var pipelineParameters = GetPipelineParameters(createParameters.EncryptionKeyId, device, registry.LowLevelConfiguration, LoadKeys(createParameters));
            var versionInfo = GetVersionInfo(registry, snapshot);

            // The epoch uses the invariant culture, so epoch 1234 is always written as "1234",
            // never with a culture's group separator.
            string epochDirectoryPath = O3EPath.Combine(
                O3EPath.BuildSnapshotsDirectoryPath(device, registry.RepositoryId),
                snapshot.AgentId.ToString(),
                snapshot.VolumeDriverId.ToString(),
                snapshot.EpochNumber.ToString(CultureInfo.InvariantCulture));
            IO3EDirectory parentDirectory = device.OpenDirectory(epochDirectoryPath, true);
            _logger.Debug("Creating base snapshot '{0}' in '{1}'", snapshot, epochDirectoryPath);

            // Migration is tested before Raw and Replication, so it wins when several flags are
            // set together.
            if (createParameters.Migration)
            {
                return new O3EVolumeSnapshotRawBuilderRelocation(registry, parentDirectory, device, snapshot,
                    createParameters.TotalCapacityInBytes, createParameters.Incomplete, pipelineParameters, versionInfo);
            }

            if (createParameters.Raw || createParameters.Replication)
            {
                return new O3EVolumeSnapshotRawBuilder(registry, parentDirectory, device, snapshot,
                    createParameters.TotalCapacityInBytes, createParameters.Incomplete, pipelineParameters, versionInfo);
            }

            // Reached only when Migration, Raw and Replication are all false.
            return new O3EVolumeSnapshotBuilder(registry, parentDirectory, device, snapshot,
                createParameters.TotalCapacityInBytes, createParameters.Incomplete, pipelineParameters, versionInfo);
        }

        private object CreateIncrementalSnapshotInternal(IO3EVolumeSnapshotRegistryInternal registry, SnapshotIdentifier snapshot,
            SnapshotIdentifier previousSnapshot, O3EVolumeSnapshotCreateParameters createParameters)
        {
            CheckSupported(createParameters);
            // The previous snapshot is looked up by its own agent, driver and epoch. If it is
            // missing, the method throws before the device, keys or version info are touched.
            IO3EVolumeSnapshot previous = registry.FindSnapshotByAgentIdDriverIdEpoch(previousSnapshot.AgentId,
                previousSnapshot.VolumeDriverId, previousSnapshot.EpochNumber);
            if (previous == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The previous snapshot '{0}' of snapshot '{1}' was not found in the repository", previousSnapshot, snapshot));
            }

            var device = (IO3EDeviceInternal)registry.GetAgentRelatedDevice(snapshot.AgentId);
            var pipelineParameters = GetPipelineParameters(createParameters.EncryptionKeyId, device, registry.LowLevelConfiguration, LoadKeys(createParameters));
            var versionInfo = GetVersionInfo(registry, snapshot);
            // The blank takes the new snapshot's agent, driver and epoch. The relocation builder
            // additionally gets the previous epoch number, which neither of the other builders
            // receives.
            IO3EVolumeSnapshotBlank blank = previous.CreateNextSnapshot(snapshot.AgentId, snapshot.VolumeDriverId, snapshot.EpochNumber);
            _logger.Debug("Creating incremental snapshot '{0}' on '{1}'", snapshot, previousSnapshot);

            if (createParameters.Migration)
            {
                return new O3EVolumeSnapshotRawBuilderRelocation(registry, blank, device, previousSnapshot.EpochNumber,
                    createParameters.TotalCapacityInBytes, pipelineParameters, versionInfo);
            }

            if (createParameters.Raw || createParameters.Replication)
            {
                return new O3EVolumeSnapshotRawBuilder(registry, blank, device, createParameters.TotalCapacityInBytes,
                    pipelineParameters, versionInfo);
            }

            return new O3EVolumeSnapshotBuilder(registry, blank, device, createParameters.TotalCapacityInBytes,
                pipelineParameters, versionInfo);
        }

        private static void CheckSupported(O3EVolumeSnapshotCreateParameters createParameters)
        {
            // These repositories have no builder that writes to a direct replication target or a direct-to-target snapshot.
            if (createParameters.DirectReplication || createParameters.DirectToTarget)
            {
                throw new NotSupportedException("Direct snapshot builders are not supported by this repository type");
            }
        }

        /// <summary>
        /// The result is true only when none of the three flags is set. For example, Raw false,
        /// Replication false and Migration true gives false, so relocation builds skip key loading
        /// too.
        /// </summary>
        private static bool LoadKeys(O3EVolumeSnapshotCreateParameters createParameters)
        {
            // Raw and replicated records arrive already processed (encrypted), so their keys are not needed.
            return !createParameters.Raw && !createParameters.Replication && !createParameters.Migration;
        }

        /// <summary>
        /// Plugin version info always comes from the library. Server version info is queried only
        /// when the registry has a default storage group with a parent session, and otherwise its
        /// fields stay null. When the library returns no plugin version, the plugin fields are null
        /// as well.
        /// </summary>
        private static O3EVersionInfo GetVersionInfo(IO3EVolumeSnapshotRegistryInternal registry, SnapshotIdentifier snapshot)
        {
            var library = O3ELibrary.GetInstance();
            O3EPluginVersionInfo pluginVersion = library.LibraryVersionInfo;
            O3EServerVersionInfo serverVersion = null;
            var storageGroup = registry.DefaultStorageGroup;
            if (storageGroup != null && storageGroup.ParentSession != null)
            {
                serverVersion = library.GetServerVersionInfo(storageGroup.ParentSession.Credentials);
            }

            return new O3EVersionInfo
            {
                Name = snapshot.ToString(),
                PluginLabel = pluginVersion != null ? pluginVersion.Label : null,
                PluginVersion = pluginVersion != null ? pluginVersion.Version : null,
                ServerModelName = serverVersion != null ? serverVersion.ModelName : null,
                ServerVersion = serverVersion != null ? serverVersion.Version : null
            };
        }
    }
}
