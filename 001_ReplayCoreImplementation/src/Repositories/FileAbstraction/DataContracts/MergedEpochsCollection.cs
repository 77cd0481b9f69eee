using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// Epoch numbers of the versions merged into a version by a rollup.
    /// </summary>
    [CollectionDataContract(Name = "mergedEpochNumbers", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class MergedEpochsCollection : Collection<uint>
    {
    }
}
