using System.Collections.Generic;

namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// The RAID controllers of the appliance, with their enclosures and virtual disks.
    /// </summary>
    public interface IStorageObjectsProvider
    {
        IEnumerable<IController> GetControllers();
    }
}
