/*
 * Builds RemoteVolumeImagesReplicator instances, handing each one the session manager, the
 * reader/writer factory and the buffer service given to this factory's constructor, so every
 * replicator it creates shares those services.
 */
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// RemoteVolumeImagesReplicatorFactory is an implementation of the <see cref="IRemoteVolumeImagesReplicatorFactory"/> interface.
    /// </summary>
    public class RemoteVolumeImagesReplicatorFactory : IRemoteVolumeImagesReplicatorFactory
    {
        private readonly IVolumeImageReplicationSessionManager _volumeImageReplicationSessionManager;
        private readonly IReplicatedRecordReaderWriterFactory _readerWriterFactory;
        private readonly IBufferService _bufferService;

        /// <exclude />
        public RemoteVolumeImagesReplicatorFactory(IVolumeImageReplicationSessionManager volumeImageReplicationSessionManager, IReplicatedRecordReaderWriterFactory readerWriterFactory, IBufferService bufferService)
        {
            _volumeImageReplicationSessionManager = volumeImageReplicationSessionManager;
            _readerWriterFactory = readerWriterFactory;
            _bufferService = bufferService;
        }

        /// <summary>
        /// Returns a new replicator on every call; nothing is cached here.
        /// </summary>
        public IRemoteVolumeImagesReplicator Create()
        {
            return new RemoteVolumeImagesReplicator(_volumeImageReplicationSessionManager, _readerWriterFactory, _bufferService);
        }
    }
}
