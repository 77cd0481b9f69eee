using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// A summary over the jobs of several cores, read from the shared job history.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class NostalgiaReportSettings : AgentsReportSettings
    {
        private Collection<Guid> _coreIds;

        [DataMember]
        public Collection<Guid> CoreIds
        {
            get { return _coreIds ?? (_coreIds = new Collection<Guid>()); }
            set { _coreIds = value; }
        }

        public override ReportKind ReportKind
        {
            get { return ReportKind.Nostalgia; }
        }
    }
}
