/*
 * A list of AgentReportItem rows, serialized as a collection data contract in the reporting
 * namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class AgentReportCollection : List<AgentReportItem>
    {
        public AgentReportCollection()
        {
        }

        /// <summary>
        /// Copies the given rows; a null sequence throws.
        /// </summary>
        public AgentReportCollection(IEnumerable<AgentReportItem> collection)
            : base(collection)
        {
        }
    }
}
