/*
 * Declares the factory that hands out a storage objects provider.
 */
namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    public interface IStorageObjectsProviderFactory
    {
        IStorageObjectsProvider GetStorageObjectsProvider();
    }
}
