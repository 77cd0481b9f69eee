namespace Replay.Core.Implementation.Backup.Writer
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.BackupStorage;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.BackupStorage;
    using Replay.Core.Implementation.RecoveryPoints;
    using Replay.Logging;

    /// <summary>
    /// Writes one segment of an archive. The segment is a folder of the archive's location, named by
    /// its number, and holds per core: the manifest (<see cref="BackupHelper.ManifestFileName"/>), the
    /// exported encryption keys, and per machine, volume and epoch a folder with the epoch's index
    /// file, its data file, its metadata (the volume image header) and the volume image summary,
    /// which is written last and so marks the epoch as complete.
    /// Every stored record of a volume image is copied as it is (still compressed and encrypted as
    /// in the repository), with its metadata, into the data file; the index file maps each block
    /// offset to the record's place in the data file. When the segment is full, the write stops
    /// and says where the next segment goes on.
    /// </summary>
    public class BackupSegmentWriter : IBackupSegmentWriter
    {
        /// <summary>
        /// The bytes of a block of a volume, and of a record's slot in a record data buffer.
        /// </summary>
        public const uint BlockSize = 8192;

        private const long BytesPerMegabyte = 1024L * 1024L;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private long _segmentBytes;
        private long _maxSegmentBytes;

        public BackupSegmentWriter(
            IFileWriterFactory fileWriterFactory,
            IBufferService bufferService,
            IBackupService backupService,
            IBackupHelper backupHelper,
            IDiskLayoutHelper layoutHelper,
            BackupJobRequest request,
            CancellationToken token,
            BackupManifest manifest,
            FixedCoreInformation coreInfo,
            IDataBlockCache cache,
            IDataBlockCache backupCache)
        {
            FileWriterFactory = fileWriterFactory;
            BufferService = bufferService;
            BackupService = backupService;
            BackupHelper = backupHelper;
            LayoutHelper = layoutHelper;
            Request = request;
            CancellationToken = token;
            Manifest = manifest;
            CoreInfo = coreInfo;
            Cache = cache;
            BackupCache = backupCache;
            Mode = BackupWriterMode.Dvm;
        }

        public Action<ulong> Progress { get; set; }

        /// <summary>
        /// The number of the segment this writer writes.
        /// </summary>
        public uint IncrementalNumber { get; set; }

        /// <summary>
        /// The kind of repository the images being written come from.
        /// </summary>
        public BackupWriterMode Mode { get; private set; }

        protected IFileWriterFactory FileWriterFactory { get; private set; }

        protected IBufferService BufferService { get; private set; }

        protected IBackupService BackupService { get; private set; }

        protected IBackupHelper BackupHelper { get; private set; }

        protected IDiskLayoutHelper LayoutHelper { get; private set; }

        protected BackupJobRequest Request { get; private set; }

        protected CancellationToken CancellationToken { get; private set; }

        protected BackupManifest Manifest { get; private set; }

        protected FixedCoreInformation CoreInfo { get; private set; }

        protected IDataBlockCache Cache { get; private set; }

        protected IDataBlockCache BackupCache { get; private set; }

        /// <summary>
        /// The form of the archive's files, as its manifest states it (the readers go by the manifest).
        /// </summary>
        protected BackupVersion BackupVersion => Manifest.Info != null ? Manifest.Info.BackupVersion : Request.BackupVersion;

        protected Guid CoreId => Manifest.Info != null && Manifest.Info.CoreId != Guid.Empty ? Manifest.Info.CoreId : CoreInfo.Id;

        /// <summary>
        /// Checks the target and creates the segment's folder with the core's encryption keys. A
        /// target that can't be written is an <see cref="InvalidBackupTargetException"/> (the job
        /// then waits for another location), with the reason in its Data["TargetError"].
        /// </summary>
        public virtual void Initialize()
        {
            IncrementalNumber = (uint)Math.Max(Manifest.Segment.Id, 0);
            var maxSegmentMB = Request.MaxSegmentSizeMB > 0 ? Request.MaxSegmentSizeMB : 0L;
            var maxFileMB = GetMaxFileSizeMB(Request.Location);
            if (maxFileMB > 0 && (maxSegmentMB == 0 || maxFileMB < maxSegmentMB))
            {
                maxSegmentMB = maxFileMB;
            }

            _maxSegmentBytes = maxSegmentMB > 0 ? maxSegmentMB * BytesPerMegabyte : long.MaxValue;
            _segmentBytes = 0;

            try
            {
                VerifyTarget();
                LayoutHelper.CreateDirectory(LayoutHelper.GetSegmentPath(IncrementalNumber));
                if (CoreInfo != null && CoreInfo.EncryptionKeys != null)
                {
                    foreach (var key in CoreInfo.EncryptionKeys)
                    {
                        LayoutHelper.WriteObject(key.Value, LayoutHelper.GetCoreInfoKeysPath(IncrementalNumber, CoreId, key.Key), CancellationToken);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                var exception = new InvalidBackupTargetException(e.Message, e);
                exception.Data["TargetError"] = e.Message;
                throw exception;
            }

            Logger.Debug("Writing segment {0} of the archive at '{1}'", IncrementalNumber, Request.Location.Path);
        }

        /// <summary>
        /// Writes the volume image's records into this segment, from the block where the previous
        /// write stopped (when given) on. Returns Incomplete with the next block when the segment
        /// filled up before the end of the image.
        /// </summary>
        public WriteStatus Write(IVolumeImageInternal image, WriteStatus previousWriteStatus = null)
        {
            var status = new WriteStatus
            {
                NextBlockOffset = previousWriteStatus == null ? 0 : previousWriteStatus.NextBlockOffset
            };

            var agentId = image.Metadata != null ? image.Metadata.AgentId : image.AgentAssociation.AgentId;
            var epochPath = LayoutHelper.GetAgentEpochPath(IncrementalNumber, CoreId, agentId, image.DriverVolumeId, image.EpochNumber);
            LayoutHelper.CreateDirectory(epochPath);
            var dataFilePath = Path.Combine(epochPath, image.EpochNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + DiskLayoutHelper.DataFileExtension);

            using (image.LockChain(VolumeImageLockPurposeFlags.ReadOperation | VolumeImageLockPurposeFlags.RawImageBrowsing))
            using (var mount = image.MountReadOnlyRaw())
            using (var dataWriter = GetDataWriter(dataFilePath))
            using (var indexWriter = GetIndexWriter(Path.Combine(epochPath, DiskLayoutHelper.EpochIndexFileName)))
            using (var data = BufferService.GetRecordDataBuffer(typeof(BackupSegmentWriter)))
            using (var recordIds = BufferService.GetRecordIdsBuffer(typeof(BackupSegmentWriter)))
            using (var metadata = BufferService.GetRecordMetadataBuffer(typeof(BackupSegmentWriter)))
            {
                var recordsPerBuffer = (int)Math.Min(BufferService.RecordsPerBuffer, (uint)recordIds.Block.Length);
                var blockOffsets = new ulong[recordsPerBuffer];
                var entries = mount.GetIndexEntries()
                    .Where(x => x.Item1 >= status.NextBlockOffset)
                    .OrderBy(x => x.Item1);
                var count = 0;
                foreach (var entry in entries)
                {
                    blockOffsets[count] = entry.Item1;
                    recordIds.Block[count] = entry.Item2;
                    if (++count == recordsPerBuffer)
                    {
                        if (!WriteRecords(mount, data, recordIds, metadata, blockOffsets, count, dataWriter, indexWriter, status))
                        {
                            break;
                        }

                        count = 0;
                    }
                }

                if (!status.Incomplete && count > 0)
                {
                    WriteRecords(mount, data, recordIds, metadata, blockOffsets, count, dataWriter, indexWriter, status);
                }

                dataWriter.Flush();
                indexWriter.Flush();
            }

            if (status.Incomplete)
            {
                LayoutHelper.WriteObject(status.NextBlockOffset, Path.Combine(epochPath, DiskLayoutHelper.EpochIncompleteFileName), CancellationToken);
            }

            LayoutHelper.WriteObject(new VolumeImageBackupMetadata { ImageHeader = image.Header },
                Path.Combine(epochPath, DiskLayoutHelper.EpochMetadataFileName), CancellationToken);
            LayoutHelper.WriteObject(CreateSummary(image, agentId),
                LayoutHelper.GetAgentEpochVolumeImageInfoPath(IncrementalNumber, CoreId, agentId, image.DriverVolumeId, image.EpochNumber), CancellationToken);
            Logger.Debug("Volume image {0} written to segment {1} ({2} bytes){3}", image.Id, IncrementalNumber, status.WrittenBytes,
                status.Incomplete ? ", to be continued in the next segment from block " + status.NextBlockOffset : string.Empty);
            return status;
        }

        /// <summary>
        /// Closes the segment: its manifest is written, which makes the segment readable.
        /// </summary>
        public virtual void CompleteSegmentBackup()
        {
            Manifest.Segment.Id = (int)IncrementalNumber;
            LayoutHelper.WriteObject(Manifest, Replay.Core.Implementation.Backup.BackupHelper.GetManifestPath(LayoutHelper, IncrementalNumber, CoreId), CancellationToken);
        }

        /// <summary>
        /// The archive is complete once its last segment is closed (<see cref="CompleteSegmentBackup"/>).
        /// </summary>
        public virtual void CompleteBackup()
        {
            Logger.Debug("Archive at '{0}' complete with segment {1}", Request.Location.Path, IncrementalNumber);
        }

        public void SwitchToO3EDR()
        {
            Mode = BackupWriterMode.O3EDR;
        }

        public void SwitchToO3EPhantom()
        {
            Mode = BackupWriterMode.O3EPhantom;
        }

        public void SwitchToDvm()
        {
            Mode = BackupWriterMode.Dvm;
        }

        public void SwitchToBackup()
        {
            Mode = BackupWriterMode.Backup;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The writer opens its files per volume image, so it holds nothing between writes itself.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The data file of an epoch; local and network archives write files of the location.
        /// </summary>
        protected virtual IDataFileWriter GetDataWriter(string path)
        {
            return Request.Location is NetworkBackupLocation
                ? FileWriterFactory.CreateNetworkDataWriter(path, TimeSpan.FromMinutes(5), CancellationToken)
                : FileWriterFactory.CreateDataWriter(path);
        }

        /// <summary>
        /// The index file of an epoch.
        /// </summary>
        protected virtual IIndexFileWriter<IndexEntry> GetIndexWriter(string path)
        {
            return Request.Location is NetworkBackupLocation
                ? FileWriterFactory.CreateNetworkIndexWriter(path, BackupVersion, TimeSpan.FromMinutes(5), CancellationToken)
                : FileWriterFactory.CreateIndexWriter(path, BackupVersion);
        }

        /// <summary>
        /// The largest file the location takes, in megabytes (0: no limit).
        /// </summary>
        protected virtual long GetMaxFileSizeMB(BackupLocation location)
        {
            return 0;
        }

        /// <summary>
        /// The location must exist (or be creatable) and take writes.
        /// </summary>
        protected virtual void VerifyTarget()
        {
            BackupHelper.VerifyBackupLocation(Request.Location, true);
        }

        private bool WriteRecords(IVolumeImageReadOnlyRawMount mount, Common.Containers.Contracts.Buffers.IBuffer<byte> data,
            Common.Containers.Contracts.Buffers.IBuffer<ulong> recordIds, Common.Containers.Contracts.Buffers.IBuffer<Contracts.DedupeVolumeManager.RecordMetadata> metadata,
            ulong[] blockOffsets, int count, IDataFileWriter dataWriter, IIndexFileWriter<IndexEntry> indexWriter, WriteStatus status)
        {
            CancellationToken.ThrowIfCancellationRequested();
            mount.StartReadRawRecords(data, recordIds, metadata, (uint)count).Wait(CancellationToken);
            for (var i = 0; i < count; i++)
            {
                var meta = metadata.Block[i];
                var size = meta.Size == 0 || meta.Size > BlockSize ? BlockSize : meta.Size;
                if (_segmentBytes > 0 && _segmentBytes + DataFileWriter.RecordMetadataSize + size > _maxSegmentBytes)
                {
                    status.Incomplete = true;
                    status.NextBlockOffset = blockOffsets[i];
                    status.WaitReason = BackupLocalization.WaitingForNextBackupSegmentWaitingReason;
                    return false;
                }

                long written;
                var location = dataWriter.WriteRecord(new AdHocBuffer<byte>(data.Block, (uint)i * BlockSize, size), meta, true, out written);
                indexWriter.AppendEntry(new IndexEntryMetadata
                {
                    Key = blockOffsets[i],
                    FileLocation = location,
                    RecordMetadata = meta,
                    VolumeBlockOffset = blockOffsets[i]
                });
                _segmentBytes += written;
                status.WrittenBytes += (ulong)written;
                status.NextBlockOffset = blockOffsets[i] + 1;
                var progress = Progress;
                if (progress != null)
                {
                    progress(BlockSize);
                }
            }

            return true;
        }

        private static VolumeImageBackupSummary CreateSummary(IVolumeImageInternal image, Guid agentId)
        {
            // The volume's file system and sizes come from the machine's metadata of the image.
            var volume = image.Volumes == null || image.VolumeName == null
                ? null
                : image.Volumes.FirstOrDefault(v => v != null && v.Name != null && string.Equals(v.Name.GuidName, image.VolumeName.GuidName, StringComparison.OrdinalIgnoreCase));
            return new VolumeImageBackupSummary
            {
                AgentId = agentId,
                DriverVolumeId = image.DriverVolumeId,
                EpochNumber = image.EpochNumber,
                PreviousEpochNumber = image.PreviousEpochNumber,
                VolumeName = image.VolumeName,
                DisplayName = image.VolumeDisplayName ?? (image.VolumeName == null ? null : image.VolumeName.DisplayName),
                FileSystem = volume == null ? default(Common.Contracts.Metadata.Storage.FileSystemType) : volume.FileSystem,
                ImageSize = volume == null ? 0 : volume.UsedCapacity,
                TotalCapacity = volume == null ? 0 : volume.RawCapacity,
                UsedCapacity = volume == null ? 0 : volume.UsedCapacity,
                EncryptionKeyId = image.EncryptionKeyId,
                UtcCreatedTimestamp = image.UtcCreatedTimestamp,
                UtcModifiedTimestamp = image.UtcModifiedTimestamp,
                DependentVolumeNames = image.DependentVolumeNames,
                IsEc2Instance = image.IsEc2Instance,
                ProtectionGroupName = image.ProtectionGroupName,
                HostName = image.HostName,
                ClusterType = image.ClusterType,
                IsCluster = image.IsCluster,
                IsLegacy = image.IsLegacy,
                Volumes = image.Volumes,
                HasExchangeMetadata = image.HasExchangeMetadata,
                HasSqlMetadata = image.HasSqlMetadata,
                HasOracleMetadata = image.HasOracleMetadata,
                ShadowCopyType = image.ShadowCopyType,
                VolumeImageComponents = image.VolumeImageComponents
            };
        }
    }
}
