using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// A virtual disk of the appliance's RAID controller, as Windows sees it (its disk number).
    /// </summary>
    public interface IStorageVolume
    {
        string Id { get; }

        string Name { get; }

        string DeviceId { get; }

        uint DiskSystemNumber { get; }

        IStoragePool StoragePool { get; }

        void SetBootable();
    }
}
