using System.Collections.Generic;

namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// An enclosure (backplane) of disks on a RAID controller.
    /// </summary>
    public interface IEnclosure
    {
        string Id { get; }

        string EnclosureName { get; }

        IController Controller { get; }

        IEnumerable<IStorageVolume> GetStorageVolumes();
    }
}
