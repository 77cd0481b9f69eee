/*
 * A list of per-job-type statistics that serializes as a collection contract. The report builder
 * uses an empty instance in place of a null JobsSummary, and the second constructor copies any
 * sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class JobsStatisticCollection : List<ExtendedJobStatistic>
    {
        public JobsStatisticCollection()
        {
        }

        public JobsStatisticCollection(IEnumerable<ExtendedJobStatistic> collection)
            : base(collection)
        {
        }
    }
}
