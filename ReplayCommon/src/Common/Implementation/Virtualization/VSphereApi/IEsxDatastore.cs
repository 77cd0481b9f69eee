using Replay.Common.Contracts.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A datastore of the inventory.
    /// </summary>
    public interface IEsxDatastore : IEsxObject
    {
        /// <summary>
        /// Capacity in bytes.
        /// </summary>
        long Capacity { get; }

        /// <summary>
        /// Free space in bytes.
        /// </summary>
        long FreeSpace { get; }

        EsxDatastoreFileSystemType FileSystemType { get; }

        bool IsAccessible { get; }
    }
}
