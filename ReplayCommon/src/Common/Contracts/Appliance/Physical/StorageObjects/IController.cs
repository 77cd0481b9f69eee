using System.Collections.Generic;

namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// A RAID controller of the appliance (the internal one holds the appliance's own disks).
    /// </summary>
    public interface IController
    {
        string Id { get; }

        bool IsInternal { get; }

        IEnumerable<IEnclosure> GetEnclosures();

        IEnumerable<IStorageVolume> GetStorageVolumes();
    }
}
