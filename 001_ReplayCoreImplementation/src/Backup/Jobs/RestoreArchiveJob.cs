/*
 * Reads the archive's list of epochs for the core and the requested machines and groups the parts
 * of one epoch spread over several segments. It imports the archived encryption keys first. Then,
 * in epoch number order, it feeds every part of each epoch, in segment order, into one raw image
 * builder and commits it. One segment reader per segment is made on first use and shared by all
 * epochs, and every reader made is disposed when the import ends or fails. Progress adds up the
 * bytes the readers report, measured against a total estimated from the index files.
 */
namespace Replay.Core.Implementation.Backup.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.SeedDrive;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.Backup.Reader;
    using Replay.Core.Implementation.Backup.Writer;
    using Replay.Reporting.Contracts;

    /// <summary>
    /// The part of an archive import (a child of the restore job) that reads the archived volume
    /// images of the requested machines, segment by segment, into the repositories chosen for
    /// them. An image spanned over several segments is read from each in turn into one builder.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RestoreFromBackup, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class RestoreArchiveJob : ChildBackgroundJob, IRestoreArchiveJob
    {
        public RestoreArchiveJob(RestoreArchiveJobRequest request)
            : base(request)
        {
        }

        public new RestoreArchiveJobRequest Request => (RestoreArchiveJobRequest)base.Request;

        [ExternalDependency]
        public IDiskLayoutHelperFactory DiskLayoutHelperFactory { get; set; }

        [ExternalDependency]
        public IBackupHelper BackupHelper { get; set; }

        [ExternalDependency]
        public IBackupSegmentReaderFactory BackupSegmentReaderFactory { get; set; }

        [ExternalDependency]
        public IVolumeImageBuilderFactory VolumeImageBuilderFactory { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public Replay.Core.Contracts.Encryption.IEncryptionKeyService EncryptionKeyService { get; set; }

        public SeedDriveSummary SeedDriveSummary { get; private set; }

        public ulong DownloadedData { get; private set; }

        protected override Action JobActionInternal => DoImport;

        protected override void InitializeJobInternal()
        {
            Summary = BackupLocalization.PhaseRestoring;
        }

        private void DoImport()
        {
            Status = JobStatus.Running;
            Phase = BackupLocalization.PhaseRestoring;
            var layout = DiskLayoutHelperFactory.Create(Request.Location);
            // Without a core id in the request, the core id is taken from the manifest that
            // BackupHelper reads from the location.
            var coreId = Request.CoreId != Guid.Empty ? Request.CoreId : BackupHelper.GetBackupManifest(Request.Location, Guid.Empty).Info.CoreId;
            // Only epochs whose volume image info exists take part. Parts in different segments
            // that share machine, volume and epoch number form one group.
            var images = layout.GetItemInfos(coreId, Request.AgentIds)
                .Where(x => layout.IsFileExists(layout.GetAgentEpochVolumeImageInfoPath(x.SegmentNumber, x.CoreId, x.AgentId, x.TevoGuid, x.EpochNumber)))
                .GroupBy(x => new { x.AgentId, x.TevoGuid, x.EpochNumber })
                .OrderBy(x => x.Key.EpochNumber)
                .ToList();
            // The estimate is the entry count of each index file (its size divided by
            // FullEntrySize, rounded down), summed over all parts and multiplied by BlockSize. For
            // example, parts with 100 and 50 entries give 150 × BlockSize.
            TotalWork = (ulong)images.SelectMany(x => x)
                .Sum(x => layout.GetFileSize(Path.Combine(x.Path, DiskLayoutHelper.EpochIndexFileName)) / IndexFileWriter.FullEntrySize) * BackupSegmentWriter.BlockSize;
            if (TotalWork == 0)
            {
                // With nothing found, the total is set to 1, so the progress total is never zero.
                TotalWork = 1;
            }

            // The keys are imported before any image is read, from every segment that any selected
            // image uses.
            ImportKeys(layout, coreId, images.SelectMany(x => x).Select(x => x.SegmentNumber).Distinct());

            // Keyed by segment number; a segment shared by several epochs is opened once.
            var readers = new Dictionary<uint, IBackupSegmentReader>();
            try
            {
                foreach (var image in images)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // parts[0] is the lowest segment, and the epoch's metadata and volume image
                    // info are read from it. A group always has at least one item, so parts[0]
                    // exists.
                    var parts = image.OrderBy(x => x.SegmentNumber).ToList();
                    var first = GetReader(readers, layout, coreId, parts[0].SegmentNumber);
                    var metadata = first.ReadMetadata(image.Key.AgentId, image.Key.TevoGuid, image.Key.EpochNumber);
                    var summary = first.ReadVolumeImageInfo(image.Key.AgentId, image.Key.TevoGuid, image.Key.EpochNumber).VolumeImageBackupSummary;
                    var repository = GetRepository(image.Key.AgentId);
                    var parameters = new VolumeImageBuilderParameters
                    {
                        AgentId = image.Key.AgentId,
                        AgentDisplayName = metadata.ImageHeader != null && metadata.ImageHeader.Metadata != null ? metadata.ImageHeader.Metadata.HostName : image.Key.AgentId.ToString(),
                        Header = metadata.ImageHeader,
                        Repository = repository,
                        EncryptionKeyId = summary.EncryptionKeyId,
                        EnableCompression = repository.EnableCompression,
                        EnableDedupe = repository.EnableDedupe,
                        TotalCapacity = summary.TotalCapacity,
                        ImageSize = summary.ImageSize,
                        ReplicationMode = ReplicationMode.None
                    };

                    Logger.Info("Importing epoch {0} of volume '{1}' of machine '{2}' from the archive at '{3}'", image.Key.EpochNumber, image.Key.TevoGuid, image.Key.AgentId, Request.Location.Path);
                    using (var builder = VolumeImageBuilderFactory.CreateRawVolumeImageBuilder(parameters))
                    {
                        foreach (var part in parts)
                        {
                            // Every part goes into the same builder, so an image spanned over
                            // several segments is whole before Commit.
                            GetReader(readers, layout, coreId, part.SegmentNumber).Read(image.Key.AgentId, image.Key.TevoGuid, image.Key.EpochNumber, builder);
                        }

                        var volumeImage = builder.Commit(CancellationToken);
                        // MarkComplete runs after Commit and inside the using block, before the
                        // builder is disposed.
                        builder.MarkComplete(volumeImage);
                    }
                }
            }
            finally
            {
                // Runs even when an import fails or is cancelled.
                foreach (var reader in readers.Values)
                {
                    reader.Dispose();
                }
            }

            if (Request.IsSeedDrive)
            {
                // A seed drive summary is set only for a seed drive import.
                SeedDriveSummary = new SeedDriveSummary { Id = Request.BackupId };
            }

            // Set to the full total at the end, since the bytes reported need not add up exactly
            // to the estimate.
            Progress = TotalWork;
        }

        /// <summary>
        /// The archived Core's encryption keys that this Core does not have yet are imported, so the
        /// encrypted images can be read once imported.
        /// </summary>
        private void ImportKeys(IDiskLayoutHelper layout, Guid coreId, IEnumerable<uint> segments)
        {
            // Imported ids are added to this set, so a key stored in several segments is imported
            // once.
            var known = new HashSet<string>(EncryptionKeyService.GetAllKeys().Select(x => x.Id));
            foreach (var segment in segments)
            {
                foreach (var keyId in layout.GetEncryptionKeyIds(segment, coreId).Where(x => !known.Contains(x)))
                {
                    var key = layout.ReadObject<Replay.Core.Contracts.Encryption.SerializedExportedKey>(layout.GetCoreInfoKeysPath(segment, coreId, keyId));
                    EncryptionKeyService.ImportKey(key, false);
                    known.Add(keyId);
                    Logger.Info("Encryption key '{0}' of the archive at '{1}' imported", keyId, Request.Location.Path);
                }
            }
        }

        private IBackupSegmentReader GetReader(IDictionary<uint, IBackupSegmentReader> readers, IDiskLayoutHelper layout, Guid coreId, uint segmentNumber)
        {
            IBackupSegmentReader reader;
            if (!readers.TryGetValue(segmentNumber, out reader))
            {
                // The segment's manifest is read and its reader made and initialized only on first
                // use; after that the cached reader is returned.
                var manifest = BackupHelper.GetBackupManifestLight(layout, coreId, segmentNumber);
                reader = BackupSegmentReaderFactory.CreateBackupSegmentReader(Request, CancellationToken, manifest, null);
                // Each reported byte count is added to Progress, capped at TotalWork because the
                // readers may report more than the estimate.
                reader.Progress = bytes => Progress = Math.Min(TotalWork, Progress + bytes);
                reader.Initialize(segmentNumber);
                readers.Add(segmentNumber, reader);
            }

            return reader;
        }

        private IRepository GetRepository(Guid agentId)
        {
            // The first mapping for the machine wins. A machine with no mapping, or a mapping
            // whose repository id is not among all repositories, stops the import with
            // InvalidOperationException.
            var relationship = Request.AgentsRepositoriesForRestore.FirstOrDefault(x => x.AgentId == agentId);
            var repositories = RepositoriesProvider.AllRepositories;
            if (relationship == null || !repositories.ContainsKey(relationship.RepositoryId))
            {
                throw new InvalidOperationException(BackupLocalization.CannotFindDefaultRepositoryExceptionMessage);
            }

            return repositories[relationship.RepositoryId];
        }
    }
}
