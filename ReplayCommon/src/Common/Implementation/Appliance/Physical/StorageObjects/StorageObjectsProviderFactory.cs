// Stand-in for the storage objects of the physical appliance's RAID controllers (controllers, enclosures, virtual disks),
// which the appliance reads through the server maker's storage management software. That software and its controllers
// can't be had here: the provider finds no controller.
namespace Replay.Common.Implementation.Appliance.Physical.StorageObjects
{
    using Replay.Common.Contracts.Appliance.Physical.StorageObjects;

    public class StorageObjectsProviderFactory : IStorageObjectsProviderFactory
    {
        private static readonly StorageObjectsProvider _provider = new StorageObjectsProvider();

        public IStorageObjectsProvider GetStorageObjectsProvider()
        {
            return _provider;
        }
    }
}
