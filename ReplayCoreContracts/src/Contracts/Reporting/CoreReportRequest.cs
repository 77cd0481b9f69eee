using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// A job or failure report of the given cores (from the shared job history) over a period.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class CoreReportRequest : ReportDataRequest
    {
        private Collection<Guid> _coreIds;

        [DataMember]
        public Collection<Guid> CoreIds
        {
            get { return _coreIds ?? (_coreIds = new Collection<Guid>()); }
            set { _coreIds = value; }
        }
    }
}
