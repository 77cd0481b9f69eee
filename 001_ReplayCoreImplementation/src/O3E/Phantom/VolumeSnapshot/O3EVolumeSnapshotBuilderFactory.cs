/*
 * Builds the volume snapshot builder that fits each kind of capture: base, incremental,
 * direct-to-target, raw, replication, direct replication and migration. Each public Create method
 * first casts the registry to its internal interface and rejects a disposed one. It then derives a
 * SnapshotIdentifier and a relations info from the header's ReplayInfo numbers, sets one mode flag
 * in the create parameters, and passes everything to CreateSnapshotInternal, which picks the
 * concrete builder class. Building the relations info is not free of side effects: it checks free
 * space on the agent's device, opens the snapshot directory and looks up related snapshots in the
 * registry. The encryption key service supplies key data to standard and direct-to-target
 * pipelines, and the incomplete-builder holder supplies a previous builder when a caller asks to
 * resume one.
 */
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Implementation.O3E.Phantom.Migration;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot
{
    public class O3EVolumeSnapshotBuilderFactory : IO3EVolumeSnapshotBuilderFactory
    {
        /// <summary>
        /// Only stores the two services. The key service is called only when a pipeline is built
        /// for a non-empty key id, and the holder only when UsePreviousBuilder is set.
        /// </summary>
        public O3EVolumeSnapshotBuilderFactory(IEncryptionKeyService encryptionKeyService,
            IIncompleteBuilderHolderService incompleteBuilderHolder)
        {
            _encryptionKeyService = encryptionKeyService;
            _incompleteBuilderHolder = incompleteBuilderHolder;
        }

        /// <summary>
        /// The parameters built here are identical to those in CreateIncrementalSnapshot. Whether
        /// the snapshot is treated as incremental comes from the header's PreviousImageNumber and
        /// RestoredImageNumber, not from which of the two methods is called.
        /// </summary>
        public IO3EVolumeSnapshotBuilder CreateBaseSnapshot(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeBuilderParameters builderParameters)
        {
            // The cast throws InvalidCastException unless the registry implements the internal
            // interface; every Create method relies on it for the device lookup and configuration.
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            // Runs before the relations info is built, so a disposed registry is rejected before
            // any directory is opened.
            ThrowIfDisposed(registry);

            // The replay Id fills the VolumeDriverId slot and the replay Number fills the epoch
            // number. The same triple later forms the snapshot directory path.
            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(
                snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);
            // With every mode flag false, CreateSnapshotInternal falls through to its
            // standard-builder branches.
            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                Migration = false,
                Raw = false,
                DirectToTarget = false,
                RelationsInfo = relationsInfo,
            };
            // The holder is keyed by VolumeDriverId, which here is the replay Id. The first item
            // of the removed entry becomes the previous incomplete builder that the new builder
            // wraps.
            var previousSnapshot = builderParameters.UsePreviousBuilder ?
                    _incompleteBuilderHolder.Remove(snapshotIdentifier.VolumeDriverId).Item1 :
                    null;

            // With no mode flag set, the result is an O3EVolumeSnapshotBuilder, or an
            // O3EVolumeSnapshotBuilderFromExisting when a previous builder was taken from the
            // holder.
            return (IO3EVolumeSnapshotBuilder)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header, null, previousSnapshot);
        }

        public IO3EVolumeSnapshotBuilder CreateIncrementalSnapshot(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeBuilderParameters builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(
                snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);

            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                Migration = false,
                Raw = false,
                Replication = false,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                DirectToTarget = false,
                RelationsInfo = relationsInfo,
            };
            // Same resume path as in CreateBaseSnapshot: the held builder for this volume is
            // removed and wrapped by the new one.
            var previousSnapshot = builderParameters.UsePreviousBuilder ?
                    _incompleteBuilderHolder.Remove(snapshotIdentifier.VolumeDriverId).Item1 :
                    null;

            return (IO3EVolumeSnapshotBuilder)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header, null, previousSnapshot);
        }

        /// <summary>
        /// The builder parameters are also passed as the direct-to-target parameters. The
        /// DirectToTarget branch of CreateSnapshotInternal reads its key id from them and would
        /// fail on null.
        /// </summary>
        public IO3EVolumeSnapshotBuilderDirectToTarget CreateBaseSnapshotDirectToTarget(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);
            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                Replication = false,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Migration = false,
                Raw = false,
                DirectToTarget = true,
                RelationsInfo = relationsInfo,
            };

            // No previous builder is passed, so direct-to-target builders never resume from the
            // holder.
            return (IO3EVolumeSnapshotBuilderDirectToTarget)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header, builderParameters);
        }

        public IO3EVolumeSnapshotBuilderDirectToTarget CreateIncrementalSnapshotDirectToTarget(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);

            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                DirectToTarget = true,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                Migration = false,
                Raw = false,
                RelationsInfo = relationsInfo,
            };

            // Passes the builder parameters a second time as the direct-to-target parameters,
            // which that branch requires.
            return (IO3EVolumeSnapshotBuilderDirectToTarget)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header, builderParameters);
        }

        /// <summary>
        /// Raw is the only mode flag set, so CreateSnapshotInternal returns an
        /// O3EVolumeSnapshotRawBuilder. Its pipeline parameters carry the key id but no loaded key
        /// data.
        /// </summary>
        public IO3EVolumeSnapshotRawBuilder CreateSnapshotRaw(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeBuilderParameters builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);

            var parameters = new O3EVolumeSnapshotCreateParameters()
            {
                DirectToTarget = false,
                Migration = false,
                Raw = true,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                RelationsInfo = relationsInfo,
            };

            return (IO3EVolumeSnapshotRawBuilder)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header);
        }

        /// <summary>
        /// Replication is checked before Raw in CreateSnapshotInternal. The replication builder it
        /// returns is exposed through the raw builder interface.
        /// </summary>
        public IO3EVolumeSnapshotRawBuilder CreateSnapshotReplication(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeBuilderParameters builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);

            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = true,
                Migration = false,
                DirectToTarget = false,
                Raw = false,
                RelationsInfo = relationsInfo,
            };

            return (IO3EVolumeSnapshotRawBuilder)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header);
        }

        /// <summary>
        /// DirectReplication selects O3EDirectVolumeSnapshotBuilder. That builder receives only the
        /// key id, not a pipeline parameter object.
        /// </summary>
        public IO3EDirectVolumeSnapshotBuilder CreateSnapshotDirectReplication(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeBuilderParameters builderParameters)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            var snapshotIdentifier = new SnapshotIdentifier(builderParameters.AgentId,
                builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);

            var parameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                DirectReplication = true,
                Replication = false,
                Migration = false,
                DirectToTarget = false,
                Raw = false,
                RelationsInfo = relationsInfo,
            };

            return (IO3EDirectVolumeSnapshotBuilder)CreateSnapshotInternal(registry, parameters,
                builderParameters.Header);
        }

        /// <summary>
        /// Rebuilds the relations for a volume image under reassigned epoch numbers. A synthetic
        /// header carries the reassigned parent and restored numbers, so the previous and
        /// rolled-back identifiers point at the reassigned epochs.
        /// </summary>
        public IO3EVolumeSnapshotRawBuilderMigration CreateSnapshotMigration(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeImage volumeImage,
            bool isIncremental,
            uint reassignedVolumeImageEpochNumber,
            uint reassignedVolumeImageParentEpochNumber,
            uint reassignedVolumeImageRestoredEpochNumber)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            ThrowIfDisposed(registry);

            // Number is left unset, because the snapshot's own epoch comes from
            // reassignedVolumeImageEpochNumber instead. For example, parent 4 with restored 0
            // makes the snapshot incremental, with its previous identifier at epoch 4.
            var replayInfo = new ReplayInfo
            {
                PreviousImageNumber = reassignedVolumeImageParentEpochNumber,
                RestoredImageNumber = reassignedVolumeImageRestoredEpochNumber,
                Id = volumeImage.Header.ReplayInfo.Id,
            };
            var header = new VolumeImageHeader
            {
                ReplayInfo = replayInfo
            };
            var builderParameters = new VolumeSnapshotBuilderParameters
            {
                Header = header,
                AgentId = volumeImage.AgentId
            };
            // Agent and volume driver come from the source image; only the epoch is replaced by
            // the reassigned number.
            var baseSnapshotIdentifier = O3EVolumeSnapshotExtender.GetSnapshotIdentifier(volumeImage);
            var snapshotIdentifier = new SnapshotIdentifier(
                baseSnapshotIdentifier.AgentId,
                baseSnapshotIdentifier.VolumeDriverId,
                reassignedVolumeImageEpochNumber);
            var relationsInfo = CreateRelationsInfoForSnapshot(snapshotIdentifier,
                builderParameters,
                volumeSnapshotRegistry);
            // Raw follows whether the source image has a key id. Capacity is taken from the
            // image's raw capacity. Migration is checked first in CreateSnapshotInternal, so the
            // migration builder is chosen whatever Raw holds.
            var parameters = new O3EVolumeSnapshotCreateParameters()
            {
                Raw = !string.IsNullOrEmpty(volumeImage.EncryptionKeyId),
                Replication = false,
                DirectToTarget = false,
                Migration = true,
                EncryptionKeyId = volumeImage.EncryptionKeyId,
                TotalCapacityInBytes = volumeImage.VolumeMetadata.RawCapacity,
                RelationsInfo = relationsInfo,
            };

            // Passes the source image's own header, not the synthetic one. The migration builder's
            // previous image number therefore comes from the image's original ReplayInfo, while
            // the relations use the reassigned numbers.
            return (IO3EVolumeSnapshotRawBuilderMigration)CreateSnapshotInternal(registry, parameters,
                volumeImage.Header);
        }

        /// <summary>
        /// Chooses the builder by testing flags in a fixed order: Migration, Replication,
        /// DirectReplication, Raw, DirectToTarget, then the presence of a previous incomplete
        /// builder, and otherwise a plain builder. The first match wins. The returned builder is
        /// not disposed here; the caller owns it.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "This method should know about all this types")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "This is factory method")]
        private IO3EVolumeSnapshotBuilderBase CreateSnapshotInternal(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            O3EVolumeSnapshotCreateParameters createParameters,
            VolumeImageHeader volumeImageHeader,
            VolumeImageBuilderParametersDirectToTarget directToTargetParameters = null,
            IImplementationDependentVolumeSnapshotBuilderBase previousIncompleteSnapshot = null)
        {
            // The device is resolved from the snapshot identifier's agent, the same device on
            // which CreateSnapshotDirectory opened the directory.
            var device = (IO3EDeviceInternal)volumeSnapshotRegistry.GetAgentRelatedDevice(createParameters.RelationsInfo.SnapshotIdentifier.AgentId);
            var encrypt = !string.IsNullOrEmpty(createParameters.EncryptionKeyId);
            // Compression is forced only together with encryption. A non-empty key id with
            // ForceCompressionWhenEncryptionIsEnabled set gives Encrypt and Compress both true; a
            // null or empty id gives both false whatever the configuration says.
            var compress = encrypt && volumeSnapshotRegistry.LowLevelConfiguration.ForceCompressionWhenEncryptionIsEnabled;
            // These parameters carry the key id but no loaded key data, and they feed the
            // migration, replication and raw branches. The standard and direct-to-target branches
            // build their own through GetPipelineParameters, which loads the key.
            var recordProcessingParameters = new O3ERecordProcessingPipelineParameters
            {
                EncryptionKeyId = createParameters.EncryptionKeyId,
                Encrypt = encrypt,
                Compress = compress,
                MaxThreads = volumeSnapshotRegistry.LowLevelConfiguration.DataProcessingPipelineMaxThreads,
                Device = (IO3EDevice)device
            };
            // Version details of plugin and server are read from the registry and handed to
            // whichever builder is created.
            var versionInfo = new O3EVersionInfo
            {
                PluginLabel = volumeSnapshotRegistry.PluginVersionInfo.Value.Label,
                PluginVersion = volumeSnapshotRegistry.PluginVersionInfo.Value.Version,
                ServerModelName = volumeSnapshotRegistry.ServerVersionInfo.Value.ModelName,
                ServerVersion = volumeSnapshotRegistry.ServerVersionInfo.Value.Version,
            };

            IO3EVolumeSnapshotBuilderBase volumeSnapshotBuilder;
            if (createParameters.Migration)
            {
                // The previous image number comes from the header that the caller passed in, which
                // for migration is the source image's header.
                volumeSnapshotBuilder = new O3EVolumeSnapshotRawBuilderMigration(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    volumeImageHeader.ReplayInfo.PreviousImageNumber,
                    createParameters.TotalCapacityInBytes,
                    recordProcessingParameters,
                    versionInfo);
            }
            else if (createParameters.Replication)
            {
                volumeSnapshotBuilder = new O3EVolumeSnapshotRawBuilderReplication(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    recordProcessingParameters,
                    versionInfo);
            }
            else if (createParameters.DirectReplication)
            {
                // This builder is given only the key id, so no key is loaded through the key
                // service on this path.
                volumeSnapshotBuilder = new O3EDirectVolumeSnapshotBuilder(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    recordProcessingParameters.EncryptionKeyId,
                    versionInfo);
            }
            else if (createParameters.Raw)
            {
                volumeSnapshotBuilder = new O3EVolumeSnapshotRawBuilder(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    recordProcessingParameters,
                    versionInfo);
            }
            else if (createParameters.DirectToTarget)
            {
                // The key id comes from the direct-to-target parameters, so those must be non-null
                // here. In the two callers they are the same object that supplied
                // createParameters.EncryptionKeyId.
                volumeSnapshotBuilder = new O3EVolumeSnapshotBuilderDirectToTarget(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    directToTargetParameters,
                    GetPipelineParameters(directToTargetParameters.EncryptionKeyId,
                        device,
                        volumeSnapshotRegistry.LowLevelConfiguration),
                    versionInfo);
            }
            else if (previousIncompleteSnapshot != null)
            {
                // On the resume path a fresh standard builder is built first, with the key loaded,
                // and then wrapped together with the previous builder's inner builder.
                var volumeSnapshotBuilderBase = new O3EVolumeSnapshotBuilder(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    GetPipelineParameters(createParameters.EncryptionKeyId,
                        device,
                        volumeSnapshotRegistry.LowLevelConfiguration),
                    versionInfo);
                // The previous builder must be an O3EBasedVolumeSnapshotBuilderBase whose inner
                // builder implements the internal interface; otherwise this line throws.
                var volumeSnapshotBuilder1 = (IO3EVolumeSnapshotBuilderInternal)(previousIncompleteSnapshot as O3EBasedVolumeSnapshotBuilderBase).VolumeSnapshotBuilder;
                volumeSnapshotBuilder = new O3EVolumeSnapshotBuilderFromExisting(
                    volumeSnapshotBuilderBase,
                    volumeSnapshotBuilder1,
                    volumeSnapshotRegistry);
            }
            else
            {
                volumeSnapshotBuilder = new O3EVolumeSnapshotBuilder(
                    volumeSnapshotRegistry,
                    createParameters.RelationsInfo,
                    device,
                    createParameters.TotalCapacityInBytes,
                    GetPipelineParameters(createParameters.EncryptionKeyId,
                        device,
                        volumeSnapshotRegistry.LowLevelConfiguration),
                    versionInfo);
            }

            // The word base or incremental comes from the relations info, which is decided by the
            // ReplayInfo numbers rather than by which Create method was called.
            _logger.Debug("Created '{0}' snapshot builder instance of class '{1}'",
                createParameters.RelationsInfo.Incremental ? "incremental" : "base",
                volumeSnapshotBuilder.GetType().Name);

            return volumeSnapshotBuilder;
        }

        /// <summary>
        /// Unlike the inline parameters in CreateSnapshotInternal, these load the key through the
        /// key service and carry its bytes. Every caller here uses the default loadKeys of true.
        /// For a null or empty key id, Encrypt, Compress, EncryptionKey and EncryptionKeyId keep
        /// their defaults and only threads and device are set.
        /// </summary>
        private O3ERecordProcessingPipelineParameters GetPipelineParameters(
            string keyId,
            IO3EDevice device,
            O3ELowLevelConfiguration lowLevelConfiguration,
            bool loadKeys = true)
        {
            var result = new O3ERecordProcessingPipelineParameters
            {
                MaxThreads = lowLevelConfiguration.DataProcessingPipelineMaxThreads,
                Device = device
            };

            if (!string.IsNullOrEmpty(keyId))
            {
                result.Compress = lowLevelConfiguration.ForceCompressionWhenEncryptionIsEnabled;
                result.Encrypt = true;
                if (loadKeys)
                {
                    // The key is loaded once for each builder created. A failure here propagates
                    // before the builder is constructed, but after the snapshot directory has
                    // already been opened.
                    var key = _encryptionKeyService.LoadKey(keyId);
                    result.EncryptionKey = key.KeyData;
                    result.EncryptionKeyId = keyId;
                }
            }

            return result;
        }

        /// <summary>
        /// Shared guard so that no public Create method works on a registry that has been disposed.
        /// </summary>
        private static void ThrowIfDisposed(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry)
        {
            if (volumeSnapshotRegistry.IsDisposed)
            {
                throw new ObjectDisposedException(O3ELocalization.ObjectDisposed);
            }
        }

        /// <summary>
        /// A PreviousImageNumber of zero means there is no predecessor, and null is returned. For
        /// example, replay Id X with previous 7 yields the identifier (agent, X, 7).
        /// </summary>
        private static SnapshotIdentifier FindPreviousSnapshotAccordingToReplay(IVolumeBuilderParameters volumeImageBuilderParameters)
        {
            SnapshotIdentifier previousName = null;
            if (volumeImageBuilderParameters.Header.ReplayInfo.PreviousImageNumber != 0)
            {
                previousName = new SnapshotIdentifier(volumeImageBuilderParameters.AgentId,
                    volumeImageBuilderParameters.Header.ReplayInfo.Id,
                    volumeImageBuilderParameters.Header.ReplayInfo.PreviousImageNumber);
            }
            return previousName;
        }

        /// <summary>
        /// Matches the replay predecessor unless the image was restored. Previous 7 with restored 0
        /// yields epoch 7, while previous 7 with restored 3 yields null.
        /// </summary>
        private static SnapshotIdentifier FindPreviousSnapshotAccordingToO3E(IVolumeBuilderParameters volumeImageBuilderParameters)
        {
            SnapshotIdentifier previousO3E = FindPreviousSnapshotAccordingToReplay(volumeImageBuilderParameters);
            if (volumeImageBuilderParameters.Header.ReplayInfo.RestoredImageNumber != 0)
            {
                previousO3E = null;
            }
            return previousO3E;
        }

        /// <summary>
        /// Set only when both numbers are non-zero, and it uses the restored number as its epoch.
        /// Previous 7 with restored 3 gives epoch 3; restored 3 with previous 0 gives null. Agent
        /// and driver come from the snapshot identifier, which for migration means from the source
        /// image.
        /// </summary>
        private static SnapshotIdentifier FindRolledBackSnapshotAccordingToO3E(SnapshotIdentifier snapshotIdentifier, IVolumeBuilderParameters volumeImageBuilderParameters)
        {
            SnapshotIdentifier rolledBackO3E = null;
            if (volumeImageBuilderParameters.Header.ReplayInfo.RestoredImageNumber != 0 &&
                volumeImageBuilderParameters.Header.ReplayInfo.PreviousImageNumber != 0)
            {
                rolledBackO3E = new SnapshotIdentifier(snapshotIdentifier.AgentId,
                    snapshotIdentifier.VolumeDriverId,
                    volumeImageBuilderParameters.Header.ReplayInfo.RestoredImageNumber);
            }
            return rolledBackO3E;
        }

        /// <summary>
        /// A related snapshot counts as absent when its identifier is set but the registry lookup
        /// finds nothing. The incremental test here is the same one CreateRelationsInfoForSnapshot
        /// uses for its Incremental flag.
        /// </summary>
        private static O3EVolumeSnapshotIncompleteInfo CreateIncompleteInfoForSnapshot(
            SnapshotIdentifier snapshotIdentifier,
            SnapshotIdentifier previousReplay,
            SnapshotIdentifier previousO3E,
            SnapshotIdentifier rolledBackO3E,
            IVolumeBuilderParameters volumeImageBuilderParameters,
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry)
        {
            var incompleteInfo = new O3EVolumeSnapshotIncompleteInfo();
            bool snapshotIsIncremental = volumeImageBuilderParameters.Header.ReplayInfo.PreviousImageNumber != 0 &&
                                         volumeImageBuilderParameters.Header.ReplayInfo.RestoredImageNumber == 0;
            // Each absent check here may perform its own registry lookup, so the same identifier
            // can be searched more than once across this method and its caller.
            incompleteInfo.AbsentPreviousSnapshotReplay = (snapshotIsIncremental && previousReplay == null) ||
                                                          previousReplay != null &&
                                                          volumeSnapshotRegistry.FindSnapshotByIdentifier(
                                                              previousReplay) == null;
            incompleteInfo.AbsentPreviousSnapshotO3E = (snapshotIsIncremental && previousO3E == null) ||
                                                       previousO3E != null &&
                                                       volumeSnapshotRegistry.FindSnapshotByIdentifier(
                                                           previousO3E) == null;
            incompleteInfo.AbsentRolledBackSnapshotO3E = rolledBackO3E != null &&
                                                         volumeSnapshotRegistry.FindSnapshotByIdentifier(
                                                             rolledBackO3E) == null;
            // When the info reports itself incomplete, a single warning lists each absent relation
            // on its own line.
            if (incompleteInfo.Incomplete)
            {
                var builder = new StringBuilder();
                // The invariant culture keeps the log text the same on every locale.
                builder.AppendFormat(CultureInfo.InvariantCulture, "Snapshot '{0}' is incomplete. The following related snapshots are absent:\n",
                    snapshotIdentifier);
                if (incompleteInfo.AbsentPreviousSnapshotReplay)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "Previous snapshot according to Replay '{0}'\n", previousReplay);
                }
                if (incompleteInfo.AbsentPreviousSnapshotO3E)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "Previous snapshot according to O3E '{0}'\n", previousO3E);
                }
                if (incompleteInfo.AbsentRolledBackSnapshotO3E)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "Rolled back snapshot according to O3E '{0}'\n", rolledBackO3E);
                }

                // Missing relations are only logged. The snapshot is still created, and the
                // incomplete info travels with the relations to the builder.
                _logger.Warn(builder.ToString());
            }

            return incompleteInfo;
        }

        /// <summary>
        /// Trace: previous 7 with restored 0 gives incremental, previousReplay and previousO3E both
        /// at epoch 7, and no rolled-back snapshot. Previous 7 with restored 3 gives not
        /// incremental, previousReplay at 7, previousO3E null and rolled-back at 3. Previous 0
        /// gives a base snapshot with all three null.
        /// </summary>
        private static O3EVolumeSnapshotRelationsInfo CreateRelationsInfoForSnapshot(
            SnapshotIdentifier snapshotIdentifier,
            IVolumeBuilderParameters volumeImageBuilderParameters,
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry)
        {
            SnapshotIdentifier previousReplay = FindPreviousSnapshotAccordingToReplay(volumeImageBuilderParameters);
            SnapshotIdentifier previousO3E = FindPreviousSnapshotAccordingToO3E(volumeImageBuilderParameters);
            SnapshotIdentifier rolledBackO3E = FindRolledBackSnapshotAccordingToO3E(snapshotIdentifier, volumeImageBuilderParameters);

            // Object initializer assignments run in textual order, so the free-space check and
            // directory opening happen before the registry lookups for the incomplete info.
            var result = new O3EVolumeSnapshotRelationsInfo
            {
                SnapshotIdentifier = snapshotIdentifier,
                Incremental = volumeImageBuilderParameters.Header.ReplayInfo.PreviousImageNumber != 0 &&
                              volumeImageBuilderParameters.Header.ReplayInfo.RestoredImageNumber == 0,
                SnapshotDirectory = CreateSnapshotDirectory(snapshotIdentifier,
                    volumeSnapshotRegistry),
                IncompleteInfo = CreateIncompleteInfoForSnapshot(snapshotIdentifier,
                    previousReplay,
                    previousO3E,
                    rolledBackO3E,
                    volumeImageBuilderParameters,
                    volumeSnapshotRegistry),
                PreviousSnapshotNameAccordingToReplay = previousReplay,
                PreviousSnapshotNameAccordingToO3E = previousO3E,
                RolledBackSnapshotNameAccordingToO3E = rolledBackO3E
            };

            // The Scid is copied only when the rolled-back snapshot is found. Otherwise
            // RolledBackSnapshotScid keeps its default, and the absence has already been logged.
            if (rolledBackO3E != null)
            {
                var rolledBackSnapshot = volumeSnapshotRegistry.FindSnapshotByIdentifier(rolledBackO3E);
                if (rolledBackSnapshot != null)
                {
                    result.RolledBackSnapshotScid = rolledBackSnapshot.Specification.Scid;
                }
            }

            return result;
        }

        /// <summary>
        /// The directory path is built from device, repository id, agent, volume driver and epoch,
        /// so each snapshot identifier maps to its own directory on the agent's device.
        /// </summary>
        private static IO3EDirectory CreateSnapshotDirectory(SnapshotIdentifier snapshotIdentifier,
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry)
        {
            var registry = (IO3EVolumeSnapshotRegistryInternal)volumeSnapshotRegistry;
            var device = registry.GetAgentRelatedDevice(snapshotIdentifier.AgentId);
            var deviceInternal = (IO3EDeviceInternal)device;
            // The free-space check runs before the path is built and the directory is opened.
            deviceInternal.CheckForFreeSpace();
            var path = O3EPath.BuildVolumeSnapshotDirectoryPath((IO3EDevice)deviceInternal,
                volumeSnapshotRegistry.RepositoryId,
                snapshotIdentifier.AgentId,
                snapshotIdentifier.VolumeDriverId,
                snapshotIdentifier.EpochNumber);
            var result = deviceInternal.OpenDirectory(path,
                true,
                true);

            return result;
        }

        /// <summary>
        /// Used only by GetPipelineParameters to load key data.
        /// </summary>
        private readonly IEncryptionKeyService _encryptionKeyService;
        /// <summary>
        /// Used only on the base and incremental paths, when UsePreviousBuilder asks to resume a
        /// held builder.
        /// </summary>
        private readonly IIncompleteBuilderHolderService _incompleteBuilderHolder;

        /// <summary>
        /// A single static logger, shared by every instance and by the static helpers that log
        /// warnings about incomplete snapshots.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
