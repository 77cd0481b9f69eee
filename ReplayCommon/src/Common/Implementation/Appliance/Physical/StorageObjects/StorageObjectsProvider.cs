// Part of the stand-in for the RAID controllers' storage objects (see StorageObjectsProviderFactory): no controller is found.
namespace Replay.Common.Implementation.Appliance.Physical.StorageObjects
{
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Appliance.Physical.StorageObjects;

    public class StorageObjectsProvider : IStorageObjectsProvider
    {
        public IEnumerable<IController> GetControllers()
        {
            return Enumerable.Empty<IController>();
        }
    }
}
