using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    public interface IStorageVolume
    {
        void SetBootable();
    }
}
