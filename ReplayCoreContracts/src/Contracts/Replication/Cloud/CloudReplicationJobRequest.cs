/*
 * A background job request for cloud replication that adds only a command id under the name
 * commandId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Replication.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudReplicationJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudReplicationJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Held as a string, not as a Guid.
        /// </summary>
        [DataMember(Name = "commandId")]
        public string CommandId { get; set; }
    }
}
