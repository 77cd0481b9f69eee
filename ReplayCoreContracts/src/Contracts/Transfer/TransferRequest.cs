using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// A request to transfer one protection group of one protected machine. The transfer queue
    /// keeps it until a transfer job is started for it.
    /// </summary>
    [DataContract(Name = "transferRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferRequest
    {
        public TransferRequest()
        {
            VolumeNames = new VolumeNameCollection();
            TransferredVolumes = new VolumeNameCollection();
        }

        public TransferRequest(Guid agentId, VolumeNameCollection volumeNames)
        {
            AgentId = agentId;
            VolumeNames = volumeNames ?? new VolumeNameCollection();
            TransferredVolumes = new VolumeNameCollection();
        }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "protectionGroupId")]
        public Guid ProtectionGroupId { get; set; }

        [DataMember(Name = "volumeNames")]
        public VolumeNameCollection VolumeNames { get; set; }

        [DataMember(Name = "transferredVolumes")]
        public VolumeNameCollection TransferredVolumes { get; set; }

        [DataMember(Name = "priority")]
        public int Priority { get; set; }

        [DataMember(Name = "isForced")]
        public bool IsForced { get; set; }

        [DataMember(Name = "isBaseImage")]
        public bool IsBaseImage { get; set; }

        [DataMember(Name = "isCloud")]
        public bool IsCloud { get; set; }

        [DataMember(Name = "retryNumber")]
        public int RetryNumber { get; set; }

        /// <summary>
        /// A request is a retry when it carries a retry number.
        /// </summary>
        public bool IsRetry => RetryNumber > 0;

        /// <summary>
        /// Takes on the priority of another request for the same transfer when that one is higher
        /// (a lower number is a higher priority).
        /// </summary>
        public void PromotePriorityWith(TransferRequest other)
        {
            if (other != null && other.Priority < Priority)
            {
                Priority = other.Priority;
            }
        }

        [DataMember(Name = "logTruncationTargets")]
        public TargetComponentTypes LogTruncationTargets { get; set; }

        [DataMember(Name = "nightlyJobTransactionId")]
        public Guid? NightlyJobTransactionId { get; set; }

        /// <summary>
        /// A copy whose volume collections are new lists, so the queue can change it without
        /// touching the request the scheduler keeps.
        /// </summary>
        public TransferRequest Clone()
        {
            var clone = (TransferRequest)MemberwiseClone();
            clone.VolumeNames = VolumeNames == null ? null : new VolumeNameCollection(VolumeNames);
            clone.TransferredVolumes = TransferredVolumes == null ? null : new VolumeNameCollection(TransferredVolumes);
            return clone;
        }
    }
}
