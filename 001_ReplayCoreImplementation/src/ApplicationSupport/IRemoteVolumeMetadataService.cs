using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Core.Implementation.ApplicationSupport
{
    /// <summary>
    /// Volume mapping
    /// </summary>
    public interface IWin32VolumeMap
    {
        /// <summary>
        /// Builds the mapping from volume index and volume name to path names used in Win32.
        /// </summary>
        /// <param name="defaultWmiWrapper">Wmi wrapper.</param>
        /// <param name="metadata">Agent metadata used to find the mounted paths.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="metadata"/> is null.</exception>
        void Build(IWmiWrapper defaultWmiWrapper, AgentMetadata metadata);

        /// <summary>
        /// Finds display name of Win32 volumes.
        /// For instance "\ClusterStorage\Volume1" in cluster VM, or "C:\" in non-clustered VMs.
        /// This is used for volume snapshots.
        /// </summary>
        IEnumerable<string> FindWin32VolumeDisplayNames(Volume volumeMetadata);

        /// <summary>
        /// Find volume index and volume name by path.
        /// </summary>
        /// <param name="path">The path must be conformed to win32 API, such as "\ClusterStorage\Volume1\Files" in cluster VM, and "E:\Files" in non-clustered VMs.</param>
        /// <returns>Found matching part of volume, path.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="path"/> is null.</exception>
        VolumeName FindVolumeName(string path);

        /// <summary>
        /// Replace Win32 path root to a volume symbolic path.
        /// </summary>
        /// <param name="path"> The input path</param>
        /// <returns>The conversion result.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="path"/> is null.</exception>
        string ReplacePathRoot(string path);
    }

    /// <summary>
    /// Get and update metadata remotely
    /// </summary>
    public interface IRemoteVolumeMetadataService
    {
        /// <summary>
        /// Update volume metadata's association with smb or iscsi target and physical paths.
        /// </summary>
        /// <exception cref="System.ArgumentNullException"><paramref name="metadata"/> is null.</exception>
        void UpdateVolumeAssociationsAndPhysicalPaths(AgentMetadata metadata, IWmiWrapper defaultWmiWrapper, MetadataCredentials remoteCredentials, IWin32VolumeMap win32VolumeMap = null);

        /// <summary>
        /// Start to get. Do not wait till finishing.
        /// </summary>
        /// <returns>Running task</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="guestAddresses"/> is null.
        /// <para>-or-</para>
        /// <para><paramref name="metadataCredentials"/> is null.</para> </exception>
        Task<T> StartGetApplicationMetadata<T>(IWmiWrapper defaultWmiWrapper, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials) where T : class, new();

        /// <summary>
        /// High efficient method to test SQL connection remotely without metadata, e.g. DCOM connection is too heavy.
        /// </summary>
        void TestSqlConnection(string address, MetadataCredentials metadataCredentials, string instanceName);

        /// <summary>
        /// Get wmi wrapper from network adapters.
        /// </summary>
        IWmiWrapper GetDefaultWmiWrapper(NetworkAdapterCollection networkAdapters, BaseCredentials credentials);

        /// <summary>
        /// Get wmi wrapper from network addresses.
        /// </summary>
        IWmiWrapper GetDefaultWmiWrapper(IEnumerable<string> addresses, BaseCredentials credentials);
    }
}
