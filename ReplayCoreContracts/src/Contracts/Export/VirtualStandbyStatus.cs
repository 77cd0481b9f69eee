using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// How the last virtual standby export of an agent went: when it ended, how, with which error, and when one last succeeded.
    /// </summary>
    [DataContract(Name = "virtualStandbyStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyStatus
    {
        [DataMember(Name = "lastExportDate")]
        public DateTime LastExportDate { get; set; }

        [DataMember(Name = "lastSucceededExportDate")]
        public DateTime LastSucceededExportDate { get; set; }

        [DataMember(Name = "lastExportStatus")]
        public JobStatus LastExportStatus { get; set; }

        [DataMember(Name = "lastExportError")]
        public string LastExportError { get; set; }
    }
}
