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
        ulong Capacity { get; }

        /// <summary>
        /// Free space in bytes.
        /// </summary>
        ulong FreeSpace { get; }

        /// <summary>
        /// Whether the datastore is in (or entering) maintenance mode; nothing new should be placed on it then.
        /// </summary>
        MaintenanceMode MaintenanceMode { get; }

        EsxDatastoreFileSystemType FileSystemType { get; }

        bool IsAccessible { get; }
    }
}
