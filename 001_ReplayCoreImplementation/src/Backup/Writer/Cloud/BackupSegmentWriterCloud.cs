namespace Replay.Core.Implementation.Backup.Writer.Cloud
{
    using System.Threading;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Buffers;

    /// <summary>
    /// Writes an archive segment into a cloud container (the location's layout helper gives the
    /// provider and the container); the files are objects of the container, uploaded as written.
    /// </summary>
    public class BackupSegmentWriterCloud : BackupSegmentWriter
    {
        public BackupSegmentWriterCloud(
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
            : base(fileWriterFactory, bufferService, backupService, backupHelper, layoutHelper, request, token, manifest, coreInfo, cache, backupCache)
        {
        }

        protected ICloudDiskLayoutHelper CloudLayoutHelper => (ICloudDiskLayoutHelper)LayoutHelper;

        protected override IDataFileWriter GetDataWriter(string path)
        {
            return FileWriterFactory.CreateCloudDataWriter(path, CloudLayoutHelper.Provider, CloudLayoutHelper.ContainerName, CancellationToken, null);
        }

        protected override IIndexFileWriter<IndexEntry> GetIndexWriter(string path)
        {
            return FileWriterFactory.CreateCloudIndexWriter(path, BackupVersion, CloudLayoutHelper.Provider, CloudLayoutHelper.ContainerName, CancellationToken, null);
        }

        /// <summary>
        /// The container must answer.
        /// </summary>
        protected override void VerifyTarget()
        {
            CloudLayoutHelper.Provider.VerifyConnect();
        }
    }
}
