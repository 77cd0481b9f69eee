using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// Collects the chosen kinds of diagnostic information into a folder.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class CollectDiagnosticInfoJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public DiagnosticInfoTypes InfoType { get; set; }

        [DataMember]
        public string DestinationFolder { get; set; }
    }
}
