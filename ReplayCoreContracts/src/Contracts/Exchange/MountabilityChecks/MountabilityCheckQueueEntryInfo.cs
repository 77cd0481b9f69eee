/*
 * Serializable snapshot of a mountability queue entry: its id, its job, its status and its last
 * error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    [DataContract(Name = "mountabilityCheckQueueEntryInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MountabilityCheckQueueEntryInfo
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Id of the background job, which differs from the entry's own Id.
        /// </summary>
        [DataMember(Name = "jobId")]
        public Guid JobId { get; set; }

        [DataMember(Name = "status")]
        public MountabilityCheckQueueEntryStatus Status { get; set; }

        [DataMember(Name = "lastError")]
        public Exception LastError { get; set; }
    }
}
