/*
 * Turns caller parameters into O3EVolumeSnapshotCreateParameters plus a SnapshotIdentifier, hands
 * them to CreateBaseSnapshotInternal or CreateIncrementalSnapshotInternal, and casts the returned
 * builder to the interface each entry point promises. Every public method first casts the registry
 * to IO3EVolumeSnapshotRegistryInternal and stops if it is disposed. Identifiers combine the agent
 * id, the header's replay id and an image number, and incremental paths build a second identifier
 * from PreviousImageNumber. The raw, replication and direct-replication paths fall back to a base
 * snapshot when there is no previous image or the registry reports it incomplete, while relocation
 * rebuilds identifiers with reassigned epoch numbers. GetPipelineParameters derives thread,
 * compression and encryption settings, loading key material through the injected key service.
 */
using System;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.DR;
using Replay.Core.Implementation.O3E.Relocating;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.VolumeSnapshot
{
    public partial class O3EVolumeSnapshotBuilderFactory : IO3EVolumeSnapshotBuilderFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Used only by GetPipelineParameters to load key material for a non-empty key id.
        /// </summary>
        private readonly IEncryptionKeyService _encryptionKeyService;

        public O3EVolumeSnapshotBuilderFactory(IEncryptionKeyService encryptionKeyService)
        {
            _encryptionKeyService = encryptionKeyService;
        }

        public IO3EVolumeSnapshotBuilder CreateBaseSnapshot(IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParameters builderParameters)
        {
            // The explicit cast throws InvalidCastException if the registry does not implement the
            // internal interface; every public method opens with this same cast.
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            // Checked before any identifier or parameter work, so a disposed registry fails with
            // ObjectDisposedException before anything is created.
            ThrowIfDisposed(registryInternal);

            // A base snapshot needs only its own identifier: agent, replay id and this image's
            // number.
            var snapshot = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);

            // Every mode flag is explicitly false, and DirectReplication keeps its default.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                Migration = false,
                Raw = false,
                Incomplete = false,
                DirectToTarget = false
            };

            // The returned builder must implement IO3EVolumeSnapshotBuilder, or this cast throws
            // InvalidCastException.
            return (IO3EVolumeSnapshotBuilder) CreateBaseSnapshotInternal(registryInternal, snapshot, createParameters);
        }

        public IO3EVolumeSnapshotBuilder CreateIncrementalSnapshot(IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeSnapshotBuilderParameters builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            // Both identifiers share agent and replay id and differ only in image number, so
            // Number 8 with PreviousImageNumber 7 links image 8 to image 7.
            var newIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var previousIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.PreviousImageNumber);

            // Incomplete is not set and keeps its default false; unlike the raw and replication
            // paths, the previous image is not checked for completeness.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                Migration = false,
                Raw = false,
                Replication = false,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                DirectToTarget = false
            };

            return (IO3EVolumeSnapshotBuilder)
                CreateIncrementalSnapshotInternal(registryInternal, newIdent, previousIdent, createParameters);
        }

        public IO3EVolumeSnapshotBuilderDirectToTarget CreateBaseSnapshotDirectToTarget(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            var snapshot = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);

            // Differs from CreateBaseSnapshot only in DirectToTarget being true.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                Incomplete = false,
                Replication = false,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Migration = false,
                Raw = false,
                DirectToTarget = true
            };

            return (IO3EVolumeSnapshotBuilderDirectToTarget)
                CreateBaseSnapshotInternal(registryInternal, snapshot, createParameters);
        }

        public IO3EVolumeSnapshotBuilderDirectToTarget CreateIncrementalSnapshotDirectToTarget(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeSnapshotBuilderParametersDirectToTarget builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            var newIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var previousIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.PreviousImageNumber);
            // Matches CreateIncrementalSnapshot except that DirectToTarget is true.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                DirectToTarget = true,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                Migration = false,
                Raw = false
            };

            return (IO3EVolumeSnapshotBuilderDirectToTarget)
                CreateIncrementalSnapshotInternal(registryInternal, newIdent, previousIdent, createParameters);
        }

        public IO3EVolumeSnapshotRawBuilder CreateSnapshotRaw(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParameters builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            var newIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var previousIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.PreviousImageNumber);
            // When PreviousImageNumber is 0 the && short-circuits and the registry is not queried;
            // otherwise the predecessor counts as incomplete whenever the registry does not report
            // it complete.
            var wasPreviousIncomplete = builderParameters.Header.ReplayInfo.PreviousImageNumber != 0 &&
                                        !volumeSnapshotRegistry.IsSnapshotComplete(previousIdent);

            // Raw is set, and Incomplete carries the predecessor's state into the new snapshot.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                DirectToTarget = false,
                Migration = false,
                Raw = true,
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Replication = false,
                Incomplete = wasPreviousIncomplete
            };

            // An incremental is only built on a complete predecessor. PreviousImageNumber 0 gives
            // a base snapshot, PreviousImageNumber 5 with snapshot 5 incomplete gives a base
            // snapshot flagged Incomplete, and 5 complete gives an incremental on 5.
            if (wasPreviousIncomplete || builderParameters.Header.ReplayInfo.PreviousImageNumber == 0)
            {
                return (IO3EVolumeSnapshotRawBuilder)
                    CreateBaseSnapshotInternal(registryInternal, newIdent, createParameters);
            }
            else
            {
                return (IO3EVolumeSnapshotRawBuilder)
                    CreateIncrementalSnapshotInternal(registryInternal, newIdent, previousIdent, createParameters);
            }
        }

        public IO3EVolumeSnapshotRawBuilder CreateSnapshotReplication(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParameters builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            var newIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var previousIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.PreviousImageNumber);

            // Same predecessor test as in CreateSnapshotRaw.
            var wasPreviousIncomplete = builderParameters.Header.ReplayInfo.PreviousImageNumber != 0 &&
                                        !volumeSnapshotRegistry.IsSnapshotComplete(previousIdent);

            // Replication takes the place of Raw here, yet the result is still cast to
            // IO3EVolumeSnapshotRawBuilder.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Incomplete = wasPreviousIncomplete,
                Replication = true,
                Migration = false,
                DirectToTarget = false,
                Raw = false
            };

            // Base when there is no previous image or it is incomplete; otherwise the method falls
            // through to an incremental on the previous image.
            if (wasPreviousIncomplete || builderParameters.Header.ReplayInfo.PreviousImageNumber == 0)
            {
                return (IO3EVolumeSnapshotRawBuilder)
                    CreateBaseSnapshotInternal(registryInternal, newIdent, createParameters);
            }
   
            return (IO3EVolumeSnapshotRawBuilder) CreateIncrementalSnapshotInternal(registryInternal, newIdent, previousIdent,
                createParameters);
        }

        public IO3EDirectVolumeSnapshotBuilder CreateSnapshotDirectReplication(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            VolumeImageBuilderParameters builderParameters)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;
            ThrowIfDisposed(registryInternal);

            var newIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.Number);
            var previousIdent = new SnapshotIdentifier(builderParameters.AgentId, builderParameters.Header.ReplayInfo.Id,
                builderParameters.Header.ReplayInfo.PreviousImageNumber);

            var wasPreviousIncomplete = builderParameters.Header.ReplayInfo.PreviousImageNumber != 0 &&
                                        !volumeSnapshotRegistry.IsSnapshotComplete(previousIdent);

            // DirectReplication is the only mode flag set; the base-or-incremental choice below
            // follows the same rule as replication.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                TotalCapacityInBytes = builderParameters.TotalCapacity,
                Incomplete = wasPreviousIncomplete,
                DirectReplication = true,
                Replication = false,
                Migration = false,
                DirectToTarget = false,
                Raw = false
            };

            if (wasPreviousIncomplete || builderParameters.Header.ReplayInfo.PreviousImageNumber == 0)
            {
                return (IO3EDirectVolumeSnapshotBuilder)
                    CreateBaseSnapshotInternal(registryInternal, newIdent, createParameters);
            }

            return (IO3EDirectVolumeSnapshotBuilder)CreateIncrementalSnapshotInternal(registryInternal, newIdent, previousIdent,
                createParameters);
        }

        public IO3EVolumeSnapshotRawBuilderRelocation CreateSnapshotRelocation(
            IO3EVolumeSnapshotRegistry volumeSnapshotRegistry,
            IVolumeImage volumeImage, bool isIncremental,
            uint reassignedVolumeImageEpochNumber,
            uint reassignedVolumeImageParentEpochNumber)
        {
            var registryInternal = (IO3EVolumeSnapshotRegistryInternal) volumeSnapshotRegistry;

            ThrowIfDisposed(registryInternal);

            // Settings come from the existing volume image, not from caller parameters. Raw is
            // true whenever the image has an encryption key id, Incomplete mirrors IsOrphaned
            // rather than a registry lookup, and capacity is the volume's raw capacity.
            var createParameters = new O3EVolumeSnapshotCreateParameters
            {
                Raw = !string.IsNullOrEmpty(volumeImage.EncryptionKeyId),
                Replication = false,
                Incomplete = volumeImage.IsOrphaned,
                DirectToTarget = false,
                Migration = true,
                EncryptionKeyId = volumeImage.EncryptionKeyId,
                TotalCapacityInBytes = volumeImage.VolumeMetadata.RawCapacity
            };

            var orgSnapshot = volumeImage.GetSnapshotIdentifier();
            // Agent and volume driver id are kept from the source image, but the epoch is
            // replaced: an image at epoch 7 with reassigned epoch 3 becomes (agent, volume, 3).
            var snapshot = new SnapshotIdentifier(orgSnapshot.AgentId, orgSnapshot.VolumeDriverId,
                reassignedVolumeImageEpochNumber);

            // Any one of these forces a base snapshot: no previous epoch, an orphaned image, or a
            // caller asking for a non-incremental relocation.
            if (volumeImage.PreviousEpochNumber == 0 || createParameters.Incomplete || !isIncremental)
            {
                return (IO3EVolumeSnapshotRawBuilderRelocation)
                    CreateBaseSnapshotInternal(registryInternal, snapshot, createParameters);
            }

            var orgPreviousImageIdent = volumeImage.GetPreviousSnapshotIdentifier();
            // The parent identifier likewise keeps the previous image's agent and volume but takes
            // the reassigned parent epoch number.
            var previousSnapshot = new SnapshotIdentifier(orgPreviousImageIdent.AgentId,
                orgPreviousImageIdent.VolumeDriverId, reassignedVolumeImageParentEpochNumber);

            return (IO3EVolumeSnapshotRawBuilderRelocation) CreateIncrementalSnapshotInternal(registryInternal,
                snapshot, previousSnapshot,
                createParameters);
        }

        /// <summary>
        /// The thread count always comes from the low-level configuration; compression and
        /// encryption depend on whether a key id is given.
        /// </summary>
        private O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId, IO3EDevice device,
            O3ELowLevelConfiguration lowLevelConfiguration, bool loadKeys = true)
        {
            var result = new O3ERecordProcessingPipelineParameters
            {
                MaxThreads = lowLevelConfiguration.DataProcessingPipelineMaxThreads,
                Device = device
            };

            // A null or empty key id skips this block, so Compress, Encrypt and the key fields are
            // left as the new object holds them.
            if (!string.IsNullOrEmpty(keyId))
            {
                // With encryption on, compression follows the
                // ForceCompressionWhenEncryptionIsEnabled setting.
                result.Compress = lowLevelConfiguration.ForceCompressionWhenEncryptionIsEnabled;
                result.Encrypt = true;

                // When loadKeys is false, Encrypt is still true but this method leaves
                // EncryptionKey and EncryptionKeyId unset.
                if (loadKeys)
                {
                    // Nothing here catches errors, so a failure while loading the key propagates
                    // to the caller.
                    var encryptionKey = _encryptionKeyService.LoadKey(keyId);
                    result.EncryptionKey = encryptionKey.KeyData;
                    result.EncryptionKeyId = keyId;
                }
            }

            return result;
        }

        /// <summary>
        /// The guard shared by all public entry points; it throws with the localized ObjectDisposed
        /// message.
        /// </summary>
        private static void ThrowIfDisposed(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry)
        {
            if (volumeSnapshotRegistry.IsDisposed)
            {
                throw new ObjectDisposedException(O3ELocalization.ObjectDisposed);
            }
        }
    }
}
