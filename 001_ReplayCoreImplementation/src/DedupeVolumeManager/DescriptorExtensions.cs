/*
 * Maps Core descriptors to the dedupe engine's and back, field by field. The only fields that
 * change shape are the write-caching policy, kept natively as an Unbuffered flag, and the
 * allocation policy, cast to uint.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Linq;
    using Contracts.DedupeVolumeManager;
    using NativeWrapper.DedupeVolumeManager;

    /// <summary>
    /// Converts the descriptors of volumes and file systems between the Core and the dedupe engine.
    /// </summary>
    public static class DescriptorExtensions
    {
        public static DfsDescriptor ToDfsDescriptor(this FileSystemDescriptor descriptor)
        {
            return new DfsDescriptor
            {
                FileSystemDeviceId = descriptor.FileSystemDeviceId,
                DataPath = descriptor.DataPath,
                MetadataPath = descriptor.MetadataPath,
                Unbuffered = descriptor.WriteCachingPolicy == WriteCachingPolicy.Unbuffered,
                RepositoryId = descriptor.RepositoryId
            };
        }

        public static FileSystemDescriptor ToFileSystemDescriptor(this DfsDescriptor descriptor)
        {
            return new FileSystemDescriptor
            {
                FileSystemDeviceId = descriptor.FileSystemDeviceId,
                DataPath = descriptor.DataPath,
                MetadataPath = descriptor.MetadataPath,
                WriteCachingPolicy = descriptor.Unbuffered ? WriteCachingPolicy.Unbuffered : WriteCachingPolicy.Buffered,
                RepositoryId = descriptor.RepositoryId
            };
        }

        public static VdDescriptor ToVdDescriptor(this VolumeDescriptor descriptor)
        {
            return new VdDescriptor
            {
                VolumeId = descriptor.VolumeId,
                MaxConcurrentOperations = descriptor.MaxConcurrentOperations,
                AllocationPolicy = (uint)descriptor.AllocationPolicy,
                FileSystems = descriptor.FileSystems.Select(x => x.ToDfsDescriptor()).ToArray()
            };
        }
    }
}
