/*
 * Picks and builds the segment writer for one archive job from the type of the request's location.
 * The five services come in once through the constructor and are handed to every writer it
 * creates, together with the per-job request, token, manifest, core information, layout helper and
 * the two block caches. Each call returns a new writer; nothing is cached or shared between calls
 * apart from those services.
 */
namespace Replay.Core.Implementation.Backup.Writer
{
    using System.Threading;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Implementation.Backup.Writer.Cloud;

    /// <summary>
    /// Creates the segment writer that fits the archive's location: Amazon (with Glacier for data
    /// files when asked), another cloud, or a local or network folder.
    /// </summary>
    public class BackupSegmentWriterFactory : IBackupSegmentWriterFactory
    {
        /// <summary>
        /// Services kept for the factory's lifetime; only the Amazon writer also receives the cloud
        /// provider factory.
        /// </summary>
        private readonly IFileWriterFactory _fileWriterFactory;
        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly IBufferService _bufferService;
        private readonly IBackupService _backupService;
        private readonly IBackupHelper _backupHelper;

        /// <summary>
        /// Stores the arguments as given, without checking any of them for null.
        /// </summary>
        public BackupSegmentWriterFactory(IFileWriterFactory fileWriterFactory, ICloudProviderFactory cloudProviderFactory, IBufferService bufferService,
            IBackupService backupService, IBackupHelper backupHelper)
        {
            _fileWriterFactory = fileWriterFactory;
            _cloudProviderFactory = cloudProviderFactory;
            _bufferService = bufferService;
            _backupService = backupService;
            _backupHelper = backupHelper;
        }

        /// <summary>
        /// The location types are tested in a fixed order, and the first match decides the writer;
        /// cache and backupCache reach the writer unchanged and in this order.
        /// </summary>
        public IBackupSegmentWriter CreateSegmentWriter(
            BackupJobRequest request,
            CancellationToken token,
            BackupManifest manifest,
            FixedCoreInformation coreInfo,
            IDiskLayoutHelper layoutHelper,
            IDataBlockCache cache,
            IDataBlockCache backupCache)
        {
            // The Amazon test comes first, so if an Amazon location is also a CloudBackupLocation
            // it still gets the Amazon writer and not the generic cloud one.
            if (request.Location is AmazonCloudBackupLocation)
            {
                return new BackupSegmentWriterAmazon(_fileWriterFactory, _cloudProviderFactory, _bufferService, _backupService, _backupHelper,
                    layoutHelper, request, token, manifest, coreInfo, cache, backupCache);
            }

            if (request.Location is CloudBackupLocation)
            {
                return new BackupSegmentWriterCloud(_fileWriterFactory, _bufferService, _backupService, _backupHelper,
                    layoutHelper, request, token, manifest, coreInfo, cache, backupCache);
            }

            // Any location that is neither cloud type ends here, including a null Location,
            // because the "is" tests are false for null.
            return new BackupSegmentWriter(_fileWriterFactory, _bufferService, _backupService, _backupHelper,
                layoutHelper, request, token, manifest, coreInfo, cache, backupCache);
        }
    }
}
