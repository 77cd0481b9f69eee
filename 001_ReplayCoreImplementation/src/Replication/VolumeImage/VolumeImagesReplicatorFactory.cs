/*
 * Builds a new VolumeImagesReplicator for each request, sharing the injected encryption key
 * service and sender factory. Each replicator gets its own exported-key cache, because the cache
 * lives in the replicator.
 */
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class VolumeImagesReplicatorFactory : IVolumeImagesReplicatorFactory
    {
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IVolumeImageSenderFactory _volumeImageSenderFactory;

        public VolumeImagesReplicatorFactory(IEncryptionKeyService encryptionKeyService, IVolumeImageSenderFactory volumeImageSenderFactory)
        {
            _encryptionKeyService = encryptionKeyService;
            _volumeImageSenderFactory = volumeImageSenderFactory;
        }

        public IVolumeImagesReplicator Create(VolumeImageReplicatorRequest request)
        {
            return new VolumeImagesReplicator(_encryptionKeyService, _volumeImageSenderFactory, request);
        }
    }
}
