/*
 * Builds volume snapshot registries from caller-supplied session, repository, core id and metadata
 * caching service, adding the encryption key and agents services that the factory receives once at
 * construction.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using System;

using O3ES = Replay.Common.O3E.Contracts.Storage;

namespace Replay.Core.Implementation.O3E
{
    public class O3EVolumeSnapshotRegistryFactory 
        : IO3EVolumeSnapshotRegistryFactory
    {
        #region Controller Components

        /// <summary>
        /// Both services are shared by every registry this factory creates, rather than passed in
        /// on each call.
        /// </summary>
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAgentsProvider _agentsProvider;

        #endregion

        public O3EVolumeSnapshotRegistryFactory(
            IEncryptionKeyService encryptionKeyService,
            IAgentsProvider agentsProvider)
        {
            _encryptionKeyService = encryptionKeyService;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// Each call constructs a new registry and keeps no reference to it; storage group creation
        /// is off unless the caller asks for it.
        /// </summary>
        public IO3EVolumeSnapshotRegistry Create(
            O3ES.IO3ESession session,
            IO3ERepository repository,
            Guid coreId,
            IO3EMetadataCachingService metadataCachingService,
            bool createStorageGroups = false)
        {
            // The final constructor argument is fixed to false for every registry made here,
            // unlike createStorageGroups, which the caller controls.
            var snapshotRegistry
                = new O3EVolumeSnapshotRegistry(
                    session,
                    repository,
                    coreId,
                    _encryptionKeyService,
                    _agentsProvider,
                    metadataCachingService,
                    createStorageGroups,
                    false);

            return snapshotRegistry;
        }
    }
}
