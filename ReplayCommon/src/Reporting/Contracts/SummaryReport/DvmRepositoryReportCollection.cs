/*
 * A list of DvmRepositoryReportItem rows, serialized as a collection data contract in the
 * reporting namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class DvmRepositoryReportCollection : List<DvmRepositoryReportItem>
    {
        public DvmRepositoryReportCollection()
        {
        }

        /// <summary>
        /// Copies the given rows; a null sequence throws.
        /// </summary>
        public DvmRepositoryReportCollection(IEnumerable<DvmRepositoryReportItem> collection)
            : base(collection)
        {
        }
    }
}
