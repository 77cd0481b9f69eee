/*
 * A list of trace log entries under a collection data contract. Being a plain List, it keeps
 * entries with equal filters side by side instead of merging them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Logging
{
    [CollectionDataContract(Namespace = "http://replay.com/logging")]
    public class EnabledTraceLogsCollection : List<EnabledTraceLog>
    {
        public EnabledTraceLogsCollection()
        {
        }

        public EnabledTraceLogsCollection(IEnumerable<EnabledTraceLog> collection)
            : base(collection)
        {
        }
    }
}
