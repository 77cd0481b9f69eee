/*
 * Keeps an in-memory index of the volume snapshots found in a backup repository's configured
 * locations, filled by Load and then queried by agent, volume, epoch number or snapshot id. Load
 * gets volume image info for those locations from the backup helper, maps each volume's recorded
 * agent to the repository's agent, picks the location that holds it, and has the snapshot factory
 * build a snapshot. Each snapshot goes into both a per-agent list and an id map, and the lookups
 * read only those maps, so they find nothing until Load has run. GetPipelineParameters builds
 * record processing settings on its own, loading an encryption key when a key id is given. Dispose
 * disposes the snapshots and drops both maps.
 */
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Backup;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Replay.Core.Implementation.BackupStorage
{

    #region Public Methods
    public sealed class BackupSnapshotRegistry : IBackupSnapshotRegistry, IDisposable
    {
        private readonly IBackupRepository _repository;
        private readonly IBackupHelper _backupHelper;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IBackupBasedVolumeSnapshotFactory _backupBasedVolumeSnapshotFactory;

        /// <summary>
        /// Both maps hold the same snapshot objects. The first is keyed by the repository agent Id
        /// that Load writes back into each summary and serves the agent and volume lookups. The
        /// second is keyed by snapshot Id and is the only map Dispose walks.
        /// </summary>
        private IDictionary<Guid, IList<IBackupBasedVolumeSnapshot>> _volumeSnapshotsByAgents;
        private IDictionary<String, IBackupBasedVolumeSnapshot> _volumeSnapshotsById;

        public BackupSnapshotRegistry(IBackupRepository repository, IBackupHelper backupHelper, IEncryptionKeyService encryptionKeyService, IBackupBasedVolumeSnapshotFactory backupBasedVolumeSnapshotFactory)
        {
            _repository = repository;
            _backupHelper = backupHelper;
            _encryptionKeyService = encryptionKeyService;
            _backupBasedVolumeSnapshotFactory = backupBasedVolumeSnapshotFactory;

            _volumeSnapshotsByAgents = new Dictionary<Guid, IList<IBackupBasedVolumeSnapshot>>();
            _volumeSnapshotsById = new Dictionary<String, IBackupBasedVolumeSnapshot>();
        }

        public IDictionary<Guid, IList<IBackupBasedVolumeSnapshot>> VolumeSnapshotsByAgents { get { return _volumeSnapshotsByAgents; } }

        /// <summary>
        /// For a known agent this returns the stored list itself, so changes the caller makes alter
        /// the registry. An unknown agent gets a fresh empty list that is not stored.
        /// </summary>
        public IList<IBackupBasedVolumeSnapshot> GetVolumeSnapshots(Guid agentId)
        {
            IList<IBackupBasedVolumeSnapshot> res;

            if (_volumeSnapshotsByAgents.TryGetValue(agentId, out res))
            {
                return res;
            }

            return new List<IBackupBasedVolumeSnapshot>();
        }

        /// <summary>
        /// Unlike the one-argument overload, an unknown agent yields null. A known agent with no
        /// matching volume yields an empty new list.
        /// </summary>
        public IList<IBackupBasedVolumeSnapshot> GetVolumeSnapshots(Guid agentId, Guid volumeId)
        {
            IList<IBackupBasedVolumeSnapshot> res;

            if (_volumeSnapshotsByAgents.TryGetValue(agentId, out res))
            {
                return res.Where(x => x.VolumeId == volumeId).ToList();
            }

            return null;
        }

        public IBackupBasedVolumeSnapshot GetVolumeSnapshot(Guid agentId, Guid volumeId, UInt64 enochNumber)
        {
            IList<IBackupBasedVolumeSnapshot> res;

            if (_volumeSnapshotsByAgents.TryGetValue(agentId, out res))
            {
                // SingleOrDefault throws InvalidOperationException if two of the agent's snapshots
                // share both volume id and number; no match gives null.
                return res.SingleOrDefault(x => x.Number == enochNumber && x.VolumeId == volumeId);
            }

            return null;
        }

        public IBackupBasedVolumeSnapshot GetVolumeSnapshot(String id)
        {
            IBackupBasedVolumeSnapshot res;
            return _volumeSnapshotsById.TryGetValue(id, out res) ? res : null;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Fine")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Already done in Dispose")]
        public void Load()
        {
            var locations = _repository.Configuration.Locations;
            var volumes = _backupHelper.LoadVolumeImageBackupInfo(locations);

            foreach (var agentVolumeInfo in volumes)
            {
                foreach (var volume in agentVolumeInfo.Value)
                {
                    // The summary carries the agent's RealId and is rewritten in place to the
                    // repository's own Id, so grouping and later lookups use that Id. First throws
                    // if no repository agent has that RealId.
                    var agenId = _repository.AgentsGroupInfo.Agents.First(x => x.RealId == volume.VolumeImageBackupSummary.AgentId).Id;
                    volume.VolumeImageBackupSummary.AgentId = agenId;
                    var volumePath = volume.VolumePaths.First().Path;
                    // A volume belongs to the configured location with the longest path that
                    // prefixes the volume's first path, compared case-insensitively. First throws if
                    // VolumePaths is empty or no location matches.
                    var containerInfo = locations.OrderByDescending(x => x.Path.Length).First(x => volumePath.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase));

                    // For example, with locations D:\Backups and D:\Backups\A, the first path
                    // d:\backups\a\v1 matches both, and D:\Backups\A is passed here because the
                    // longer path sorts first.
                    var snapshot = _backupBasedVolumeSnapshotFactory.Create(_repository, volume, containerInfo);

                    IList<IBackupBasedVolumeSnapshot> snapshots;

                    if (!_volumeSnapshotsByAgents.TryGetValue(agenId, out snapshots))
                    {
                        snapshots = new List<IBackupBasedVolumeSnapshot>();
                        _volumeSnapshotsByAgents.Add(agenId, snapshots);
                    }

                    snapshots.Add(snapshot);
                    // Add throws ArgumentException on a repeated snapshot Id, and by then the
                    // snapshot is already in its agent's list.
                    _volumeSnapshotsById.Add(snapshot.Id, snapshot);
                }
            }
        }

        /// <summary>
        /// Every result uses DVM and compression. Encryption is turned on only for a non-empty
        /// keyId, whose key data comes from the key service.
        /// </summary>
        public Common.O3E.Contracts.O3ERecordProcessingPipelineParameters GetPipelineParameters(String keyId)
        {
            var pipelineParameters = new Common.O3E.Contracts.O3ERecordProcessingPipelineParameters
            {
                WorkWithDvmInsteadOfO3E = true,
                Compress = true,
            };

            if (!String.IsNullOrEmpty(keyId))
            {
                var key = _encryptionKeyService.LoadKey(keyId);

                pipelineParameters.Encrypt = true;
                pipelineParameters.EncryptionKey = key.KeyData;
                pipelineParameters.EncryptionKeyId = keyId;
            }

            return pipelineParameters;
        }
        #endregion

        #region IDisposable Members

        private readonly Object _disposeLock = new object();
        private Boolean _disposed;

        /// <summary>
        /// The _disposed flag makes repeat calls skip the work. Because both maps are set to null
        /// here, the lookup methods and Load can't be used after disposal.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                lock (_disposeLock)
                {
                    _volumeSnapshotsById.ForEach(x => x.Value.Dispose());
                    _volumeSnapshotsById = null;
                    _volumeSnapshotsByAgents = null;

                    _disposed = true;
                }
            }

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
