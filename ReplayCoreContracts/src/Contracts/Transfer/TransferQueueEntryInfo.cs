/*
 * Serializable view of one queue entry, the type ITransferQueueEntry.ExtractInfo returns: ids,
 * status, priority, retry count, volumes, the job's background job info and the last error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "transferQueueEntryInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferQueueEntryInfo
    {
        [DataMember(Name = "transferId")]
        public Guid TransferId { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "status")]
        public TransferQueueEntryStatus Status { get; set; }

        [DataMember(Name = "priority")]
        public int Priority { get; set; }

        [DataMember(Name = "retryCount")]
        public int RetryCount { get; set; }

        [DataMember(Name = "volumeNames")]
        public VolumeNameCollection VolumeNames { get; set; }

        [DataMember(Name = "transferJobInfo")]
        public Replay.Core.Contracts.BackgroundJobs.BackgroundJobInfo TransferJobInfo { get; set; }

        /// <summary>
        /// The entry's LastError is a plain Exception; this field uses WCFClientBase's
        /// EncapsulatedException type instead.
        /// </summary>
        [DataMember(Name = "lastError")]
        public WCFClientBase.EncapsulatedException LastError { get; set; }
    }
}
