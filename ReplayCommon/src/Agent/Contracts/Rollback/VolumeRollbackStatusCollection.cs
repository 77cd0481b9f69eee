using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// The rollback status of each volume of a rollback.
    /// </summary>
    [CollectionDataContract(Name = "volumeRollbackStatusCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRollbackStatusCollection : List<VolumeRollbackStatus>
    {
    }
}
