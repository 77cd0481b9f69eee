using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.DeviceDrivers
{
    /// <summary>
    /// The devices of a machine, by name, as its agent reports them (empty for a machine seen only from its host).
    /// </summary>
    [CollectionDataContract(Name = "devicesCollection", ItemName = "device", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DevicesCollection : List<string>
    {
    }
}
