using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// A job or failure report of the given machines over a period.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class AgentReportRequest : ReportDataRequest
    {
        private Collection<Guid> _agentIds;

        [DataMember]
        public Collection<Guid> AgentIds
        {
            get { return _agentIds ?? (_agentIds = new Collection<Guid>()); }
            set { _agentIds = value; }
        }
    }
}
