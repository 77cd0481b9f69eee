namespace Replay.Core.Implementation.Backup.Writer
{
    using System.Threading;

    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Implementation.Backup.Writer.Cloud;

    /// <summary>
    /// The backup segment writer for Amazon
    /// </summary>
    public sealed class BackupSegmentWriterAmazon : BackupSegmentWriterCloud
    {
        /// <summary>
        /// The Amazon glacier cloud provider
        /// </summary>
        private Common.Contracts.Cloud.Amazon.Glacier.IAmazonGlacierCloudProvider _amazonGlacierCloudProvider;

        /// <summary>
        /// The cloud provider factory
        /// </summary>
        private readonly ICloudProviderFactory _cloudProviderFactory;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="BackupSegmentWriterAmazon"/> class.
        /// </summary>
        /// <param name="fileWriterFactory">
        /// The file writer factory
        /// </param>
        /// <param name="cloudProviderFactory">
        /// The cloud provider factory.
        /// </param>
        /// <param name="bufferService">
        /// The buffer service
        /// </param>
        /// <param name="backupService">
        /// The Backup Service
        /// </param>
        /// <param name="backupHelper">
        /// The Backup Helper
        /// </param>
        /// <param name="layoutHelper">
        /// The layout helper
        /// </param>
        /// <param name="request">
        /// The request
        /// </param>
        /// <param name="token">
        /// The token
        /// </param>
        /// <param name="manifest">
        /// The manifest
        /// </param>
        /// <param name="coreInfo">
        /// The core Info.
        /// </param>
        /// <param name="cache">
        /// The cache.
        /// </param>
        /// <param name="backupCache">
        /// The backup Cache.
        /// </param>
        public BackupSegmentWriterAmazon(
            IFileWriterFactory fileWriterFactory,
            ICloudProviderFactory cloudProviderFactory,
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
            // The factory is kept because Glacier providers are created on demand, both for
            // writers and for size limits.
            this._cloudProviderFactory = cloudProviderFactory;

            // clear any previous value, they're going to be set again depending on location properties and side effects of dependencies
            Manifest.Segment.IsGlacier = false;
            Manifest.Segment.DataFileId = null;
        }

        /// <summary>
        /// Gets data file writer
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>Returns an instance of <see cref="IDataFileWriter"/></returns>
        protected override IDataFileWriter GetDataWriter(string path)
        {
            // For a non-Amazon location, or with Glacier off, the layout helper's own provider is
            // used unchanged.
            var amazonCloudBackupLocation = Request.Location as AmazonCloudBackupLocation;
            // This cast throws if the layout helper is not a cloud one, so this writer needs a
            // cloud layout helper.
            var layoutHelper = (ICloudDiskLayoutHelper)LayoutHelper;
            var provider = layoutHelper.Provider;
            if (amazonCloudBackupLocation != null && amazonCloudBackupLocation.UseGlacierForDataFiles)
            {
                // This marks in the manifest that this segment's data files went to Glacier. The
                // constructor reset it to false.
                Manifest.Segment.IsGlacier = true;
                
                // One Glacier provider is created on first use and reused for every data file of
                // this writer. Dispose releases it.
                if (this._amazonGlacierCloudProvider == null)
                {
                    this._amazonGlacierCloudProvider = this._cloudProviderFactory.CreateAmazonGlacier(
                        amazonCloudBackupLocation,
                        isNeedContainer: true,
                        token: this.CancellationToken);
                }

                provider = this._amazonGlacierCloudProvider;
            }

            // The container name comes from the layout helper even when the Glacier provider is
            // used.
            return this.FileWriterFactory.CreateCloudDataWriter(
                path,
                provider,
                layoutHelper.ContainerName,
                token: this.CancellationToken,
                progresser: this.Progress);
        }

        /// <summary>
        /// Gets the max file size with respect to Glacier
        /// </summary>
        /// <param name="location">
        /// The location.
        /// </param>
        /// <returns>
        /// MaxFileSize for Glacier
        /// </returns>
        protected override long GetMaxFileSizeMB(BackupLocation location)
        {
            var amazonCloudBackupLocation = location as AmazonCloudBackupLocation;
            if (amazonCloudBackupLocation != null && amazonCloudBackupLocation.UseGlacierForDataFiles)
            {
               // Glacier has its own file size limit. It is read from a provider created for this
               // call; the cached field is neither read nor set.
               return this._cloudProviderFactory.CreateAmazonGlacier(
                    amazonCloudBackupLocation,
                    isNeedContainer: true,
                    token: this.CancellationToken).MaxFileSizeMB;
            }

            return base.GetMaxFileSizeMB(location);
        }

        /// <summary>
        /// Disposes cloud provider
        /// </summary>
        /// <param name="disposing">
        /// true if explicitly, false if implicitly  
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The base writer is disposed before the Glacier provider. Nulling the field makes a
            // second Dispose skip it.
            base.Dispose(disposing);

            // When called from a finalizer, the provider is left alone, since managed objects may
            // already be finalized.
            if (disposing)
            {
                if (this._amazonGlacierCloudProvider != null)
                {
                    this._amazonGlacierCloudProvider.Dispose();
                    this._amazonGlacierCloudProvider = null;
                }
            }
        }
    }
}
