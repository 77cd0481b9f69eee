using System.Runtime.Serialization;
using Replay.Reporting.Contracts.Parameters;

namespace Replay.Core.Contracts.Reporting.Configuring
{
    /// <summary>
    /// The paper and orientation of report documents.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class PageLayoutConfiguration
    {
        [DataMember]
        public PaperKind PaperKind { get; set; }

        [DataMember]
        public PageOrientation PageOrientation { get; set; }
    }
}
