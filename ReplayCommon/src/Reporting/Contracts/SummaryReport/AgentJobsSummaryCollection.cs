/*
 * A list of AgentJobsSummary entries, serialized as a collection data contract in the reporting
 * namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class AgentJobsSummaryCollection : List<AgentJobsSummary>
    {
        public AgentJobsSummaryCollection()
        {
        }

        /// <summary>
        /// Copies the given entries; a null sequence throws.
        /// </summary>
        public AgentJobsSummaryCollection(IEnumerable<AgentJobsSummary> collection)
            : base(collection)
        {
        }
    }
}
