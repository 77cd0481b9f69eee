/*
 * Defines a factory that creates IRemoteVolumeImagesReplicator instances without arguments.
 */
namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IRemoteVolumeImagesReplicatorFactory
    {
        IRemoteVolumeImagesReplicator Create();
    }
}
