/*
 * Base of the report settings that pick agents one by one or by label. Both id lists are
 * serialized and never read as null.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// A report over agents, chosen one by one or by their labels (agent groups).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public abstract class AgentsReportSettings : ReportSettings
    {
        private Collection<Guid> _agentIds;
        private Collection<Guid> _labelIds;

        [DataMember]
        public Collection<Guid> AgentIds
        {
            // Built on first read. This covers deserialization, which runs no constructor, and an
            // assigned null.
            get { return _agentIds ?? (_agentIds = new Collection<Guid>()); }
            set { _agentIds = value; }
        }

        [DataMember]
        public Collection<Guid> LabelIds
        {
            get { return _labelIds ?? (_labelIds = new Collection<Guid>()); }
            set { _labelIds = value; }
        }

        public override string ToString()
        {
            // Example: three agents and one label in a Summary report give "Summary report: 3
            // agents, 1 labels".
            return string.Format("{0} report: {1} agents, {2} labels", ReportKind, AgentIds.Count, LabelIds.Count);
        }
    }
}
