using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// Collects the logs of the appliance server into an archive in LogsPath.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class CollectServerLogsJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public string LogsPath { get; set; }
    }
}
