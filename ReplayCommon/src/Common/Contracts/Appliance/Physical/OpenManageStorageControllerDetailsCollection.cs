/*
 * A list of storage controller details that serializes as a single named data contract collection.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    [CollectionDataContract(Name = "openManageStorageControllerDetailsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OpenManageStorageControllerDetailsCollection : List<OpenManageStorageControllerDetails>
    {
    }
}
