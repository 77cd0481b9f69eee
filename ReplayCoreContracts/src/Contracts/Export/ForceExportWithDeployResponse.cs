using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The queue entries of an export that a deploy to the cloud follows.
    /// </summary>
    [DataContract(Name = "forceExportWithDeployResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ForceExportWithDeployResponse
    {
        [DataMember(Name = "exportQueueEntryId")]
        public Guid ExportQueueEntryId { get; set; }

        [DataMember(Name = "deployQueueEntryId")]
        public Guid DeployQueueEntryId { get; set; }
    }
}
