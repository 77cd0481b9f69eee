using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.Parameters
{
    /// <summary>
    /// The repositories a repository report covers.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class RepositoryReportDataDescription
    {
        [DataMember]
        public IEnumerable<string> RepositoryNames { get; set; }
    }
}
