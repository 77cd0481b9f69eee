using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A list of RepositoryInfo items, as the replication API returns the repositories of a Core.
    /// </summary>
    [CollectionDataContract]
    public class RepositoryInfoCollection : List<RepositoryInfo>
    {
        public RepositoryInfoCollection()
        {
        }

        public RepositoryInfoCollection(IEnumerable<RepositoryInfo> items)
            : base(items)
        {
        }
    }
}
