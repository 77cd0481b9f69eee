namespace Replay.Core.Implementation.Backup.Reader
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.BackupStorage;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.BackupStorage;
    using Replay.Core.Implementation.Backup.Writer;
    using Replay.Logging;

    /// <summary>
    /// Reads the volume images of one archive segment, in the form the segment writer
    /// (<see cref="BackupSegmentWriter"/>) writes them: each epoch's index file gives the block
    /// offsets and where their records lie in the epoch's data file; the records are handed as
    /// they are (with their metadata) to a raw volume image builder.
    /// </summary>
    public class BackupSegmentReader : IBackupSegmentReader
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IFileReaderFactory _fileReaderFactory;
        private readonly IDiskLayoutHelper _layoutHelper;
        private readonly IBufferService _bufferService;
        private readonly BackupManifest _manifest;
        private readonly Guid _coreId;
        private readonly CancellationToken _cancellationToken;
        private uint _segmentNumber;

        public BackupSegmentReader(IFileReaderFactory fileReaderFactory, IDiskLayoutHelper layoutHelper, IBufferService bufferService,
            Guid coreId, BackupManifest manifest, CancellationToken cancellationToken)
        {
            _fileReaderFactory = fileReaderFactory;
            _layoutHelper = layoutHelper;
            _bufferService = bufferService;
            _coreId = coreId;
            _manifest = manifest;
            _cancellationToken = cancellationToken;
        }

        public Action<ulong> Progress { get; set; }

        public Action<ulong> Downloaded { get; set; }

        public void Initialize(uint incrementalNumber)
        {
            _segmentNumber = incrementalNumber;
            if (!_layoutHelper.IsDirectoryExists(_layoutHelper.GetSegmentPath(incrementalNumber)))
            {
                throw new InvalidOperationException(BackupLocalization.CouldNotFindSegment);
            }
        }

        /// <summary>
        /// Hands every record of the epoch stored in this segment to the builder, in batches of a
        /// record buffer.
        /// </summary>
        public void Read(Guid agentId, Guid tevoId, uint epoch, IVolumeImageRawBuilder volumeImageRawBuilder)
        {
            var epochPath = _layoutHelper.GetAgentEpochPath(_segmentNumber, _coreId, agentId, tevoId, epoch);
            var indexPath = Path.Combine(epochPath, DiskLayoutHelper.EpochIndexFileName);
            var dataPath = Path.Combine(epochPath, epoch.ToString(CultureInfo.InvariantCulture) + DiskLayoutHelper.DataFileExtension);
            if (!_layoutHelper.IsFileExists(indexPath))
            {
                throw new FileNotFoundException(BackupLocalization.CouldNotFindEpochIndexFile, indexPath);
            }

            var version = _manifest != null && _manifest.Info != null ? _manifest.Info.BackupVersion : BackupVersion.One;
            using (var index = OpenIndex(_fileReaderFactory, _layoutHelper, indexPath, version, _cancellationToken))
            using (var data = OpenData(_fileReaderFactory, _layoutHelper, dataPath, _cancellationToken))
            using (var dataBuffer = _bufferService.GetRecordDataBuffer(typeof(BackupSegmentReader)))
            using (var blockOffsets = _bufferService.GetRecordIdsBuffer(typeof(BackupSegmentReader)))
            using (var metadata = _bufferService.GetRecordMetadataBuffer(typeof(BackupSegmentReader)))
            {
                var perBatch = (long)Math.Min(_bufferService.RecordsPerBuffer, (uint)blockOffsets.Block.Length);
                for (long first = 0; first < index.EntriesCount; first += perBatch)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    var entries = index.ReadEntries(first * IndexFileReader.RecordSize, (int)Math.Min(perBatch, index.EntriesCount - first)).ToList();
                    for (var i = 0; i < entries.Count; i++)
                    {
                        metadata.Block[i] = ReadRecord(data, entries[i].FileLocation, dataBuffer.Block, (uint)i * BackupSegmentWriter.BlockSize, out _);
                        blockOffsets.Block[i] = entries[i].Key;
                    }

                    volumeImageRawBuilder.StartWrite(dataBuffer, blockOffsets, metadata, (uint)entries.Count).Wait(_cancellationToken);
                    var progress = Progress;
                    if (progress != null)
                    {
                        progress((ulong)entries.Count * BackupSegmentWriter.BlockSize);
                    }
                }
            }

            Logger.Debug("Epoch {0} of volume '{1}' of machine '{2}' read from segment {3}", epoch, tevoId, agentId, _segmentNumber);
        }

        public VolumeImageBackupMetadata ReadMetadata(Guid agentId, Guid tevoId, uint epoch)
        {
            var path = Path.Combine(_layoutHelper.GetAgentEpochPath(_segmentNumber, _coreId, agentId, tevoId, epoch), DiskLayoutHelper.EpochMetadataFileName);
            if (!_layoutHelper.IsFileExists(path))
            {
                throw new FileNotFoundException(BackupLocalization.CouldNotFindEpochMetadataFile, path);
            }

            return _layoutHelper.ReadObject<VolumeImageBackupMetadata>(path);
        }

        public VolumeImageBackupInfo ReadVolumeImageInfo(Guid agentId, Guid volumeId, uint epoch)
        {
            return new VolumeImageBackupInfo
            {
                DriverVolumeId = volumeId,
                EpochNumber = epoch,
                VolumeImageBackupSummary = _layoutHelper.ReadObject<VolumeImageBackupSummary>(
                    _layoutHelper.GetAgentEpochVolumeImageInfoPath(_segmentNumber, _coreId, agentId, volumeId, epoch))
            };
        }

        /// <summary>
        /// Whether no segment with a higher number follows in the archive.
        /// </summary>
        public bool IsLastSegment()
        {
            return !_layoutHelper.Segments.Any(s => s.Number > _segmentNumber);
        }

        public void SwitchToO3EDR()
        {
        }

        public void SwitchToO3EPhantom()
        {
        }

        public void SwitchToDvm()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Opens an epoch's index file where the layout keeps it: on the local disk, or through a cloud layout's provider.
        /// </summary>
        internal static IIndexFileReader<IndexEntry> OpenIndex(IFileReaderFactory fileReaderFactory, IDiskLayoutHelper layoutHelper, string path,
            BackupVersion version, CancellationToken cancellationToken)
        {
            var cloud = layoutHelper as ICloudDiskLayoutHelper;
            return cloud == null
                ? fileReaderFactory.CreateIndexReader(path, version)
                : fileReaderFactory.CreateIndexReader(path, cloud.Provider, cloud.ContainerName, version, cancellationToken);
        }

        /// <summary>
        /// Opens an epoch's data file where the layout keeps it, as <see cref="OpenIndex"/> does its index file.
        /// </summary>
        internal static IDataFileReader OpenData(IFileReaderFactory fileReaderFactory, IDiskLayoutHelper layoutHelper, string path, CancellationToken cancellationToken)
        {
            var cloud = layoutHelper as ICloudDiskLayoutHelper;
            return cloud == null
                ? fileReaderFactory.CreateDataReader(path)
                : fileReaderFactory.CreateDataReader(path, cloud.Provider, cloud.ContainerName, cancellationToken);
        }

        /// <summary>
        /// Reads the record at the location into the block from the offset: its metadata, then its bytes (a whole block where
        /// the metadata gives no size or more than a block). Gives back the metadata, and in size the bytes read.
        /// </summary>
        internal static RecordMetadata ReadRecord(IDataFileReader data, DataFileLocation location, byte[] block, uint offset, out uint size)
        {
            var meta = data.ReadRecordMetadata(location);
            size = meta.Size == 0 || meta.Size > BackupSegmentWriter.BlockSize ? BackupSegmentWriter.BlockSize : meta.Size;
            data.ReadRecord(location.Offset, new Common.Containers.Implementation.Buffers.AdHocBuffer<byte>(block, offset, size), size, true);
            return meta;
        }
    }
}
