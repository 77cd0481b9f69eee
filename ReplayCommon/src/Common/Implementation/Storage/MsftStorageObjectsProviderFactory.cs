using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// The disks, partitions and volumes of this machine as the Windows storage management API
    /// (WMI namespace root\Microsoft\Windows\Storage) reports them.
    /// </summary>
    public class MsftStorageObjectsProviderFactory : IMsftStorageObjectsProviderFactory
    {
        public IMsftStorageObjectsProvider GetMsftStorageObjectsProvider()
        {
            return new MsftStorageObjectsProvider();
        }
    }
}
