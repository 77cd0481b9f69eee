/*
 * Builds the segment reader for a restore-archive request: the request's location gives the folder
 * layout that paths are resolved against, and the core whose folders are read comes from the
 * manifest when it carries its info.
 */
namespace Replay.Core.Implementation.Backup.Reader
{
    using System.Threading;
    using Replay.Core.Contracts.Backup;
    using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
    using Replay.Core.Contracts.Buffers;

    /// <summary>
    /// Creates the reader of an archive's segments for an import, over the folder layout of the archive's location.
    /// </summary>
    public class BackupSegmentReaderFactory : IBackupSegmentReaderFactory
    {
        private readonly IFileReaderFactory _fileReaderFactory;
        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly IBufferService _bufferService;

        public BackupSegmentReaderFactory(IFileReaderFactory fileReaderFactory, IDiskLayoutHelperFactory diskLayoutHelperFactory, IBufferService bufferService)
        {
            _fileReaderFactory = fileReaderFactory;
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _bufferService = bufferService;
        }

        public IBackupSegmentReader CreateBackupSegmentReader(RestoreArchiveJobRequest request, CancellationToken cancellationToken, BackupManifest manifest, ILruDiskBasedCache dataCache)
        {
            // When the manifest and its Info are present, their core id wins even if it is an
            // empty Guid; only a null manifest or Info falls back to the request's id.
            var coreId = manifest != null && manifest.Info != null ? manifest.Info.CoreId : request.CoreId;
            // The reader also keeps the manifest to pick the index file form of each epoch.
            return new BackupSegmentReader(_fileReaderFactory, _diskLayoutHelperFactory.Create(request.Location), _bufferService, coreId, manifest, cancellationToken);
        }
    }
}
