using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// Numbers of file versions (for example the children of a version).
    /// </summary>
    [CollectionDataContract(Name = "versionNumbers", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionNumberCollection : Collection<ulong>
    {
    }
}
