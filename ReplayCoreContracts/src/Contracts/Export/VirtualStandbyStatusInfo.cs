using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// How the last virtual standby export of an agent went.
    /// </summary>
    [DataContract(Name = "virtualStandbyStatusInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyStatusInfo
    {
        [DataMember(Name = "lastExportStatus")]
        public JobStatus LastExportStatus { get; set; }

        [DataMember(Name = "lastExportTime")]
        public DateTime? LastExportTime { get; set; }
    }
}
