using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.DeviceDrivers
{
    /// <summary>
    /// The drivers of a machine, by name, as its agent reports them (empty for a machine seen only from its host).
    /// </summary>
    [CollectionDataContract(Name = "driversCollection", ItemName = "driver", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriversCollection : List<string>
    {
    }
}
