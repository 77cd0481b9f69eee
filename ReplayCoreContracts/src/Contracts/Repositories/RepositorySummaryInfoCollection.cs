using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A list of RepositorySummaryInfo items, as the replication API returns the repositories of a Core.
    /// </summary>
    [CollectionDataContract]
    public class RepositorySummaryInfoCollection : List<RepositorySummaryInfo>
    {
        public RepositorySummaryInfoCollection()
        {
        }

        public RepositorySummaryInfoCollection(IEnumerable<RepositorySummaryInfo> items)
            : base(items)
        {
        }
    }
}
