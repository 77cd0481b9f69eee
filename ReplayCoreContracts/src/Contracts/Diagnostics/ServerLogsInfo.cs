using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// The newest archive of server logs: its file name and when it was made.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class ServerLogsInfo
    {
        [DataMember]
        public string LogsArchiveFileName { get; set; }

        [DataMember]
        public DateTime LogsCollectionTimestamp { get; set; }
    }
}
