using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// The volumes of a rollback request.
    /// </summary>
    [CollectionDataContract(Name = "volumeRollbackSpecifications", ItemName = "volumeRollbackSpecification", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRollbackSpecificationsCollection : List<VolumeRollbackSpecification>
    {
    }
}
