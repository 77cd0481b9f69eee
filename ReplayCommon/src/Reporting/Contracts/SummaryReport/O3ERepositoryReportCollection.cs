/*
 * A list of repository-server entries serialized as a collection contract. RepositoryReport keeps
 * two of them, regular and phantom, and the report builder prints both in one table.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class O3ERepositoryReportCollection : List<O3ERepositoryReportItem>
    {
        public O3ERepositoryReportCollection()
        {
        }

        public O3ERepositoryReportCollection(IEnumerable<O3ERepositoryReportItem> collection)
            : base(collection)
        {
        }
    }
}
