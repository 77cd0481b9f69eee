/*
 * The request data a transfer background job is started with: the protection group, its volumes,
 * forcing and base-image flags, log truncation targets, nightly job transaction and the agent's
 * transfer and storage configurations. Unlike TransferRequest it has no constructor, so every
 * collection member stays null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "transferJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "protectionGroupId")]
        public Guid ProtectionGroupId { get; set; }

        [DataMember(Name = "volumeNames")]
        public VolumeNameCollection VolumeNames { get; set; }

        [DataMember(Name = "transferredVolumes")]
        public VolumeNameCollection TransferredVolumes { get; set; }

        [DataMember(Name = "dependentVolumeNames")]
        public VolumeNameCollection DependentVolumeNames { get; set; }

        [DataMember(Name = "enabledDiskQuotas")]
        public QuotaSettingsCollection EnabledDiskQuotas { get; set; }

        [DataMember(Name = "isForced")]
        public bool IsForced { get; set; }

        [DataMember(Name = "isBaseImage")]
        public bool IsBaseImage { get; set; }

        /// <summary>
        /// Flags of the same TargetComponentTypes type that ITransferRequester.ForceLogTruncation
        /// takes as its target.
        /// </summary>
        [DataMember(Name = "logTruncationTargets")]
        public TargetComponentTypes LogTruncationTargets { get; set; }

        /// <summary>
        /// A plain Guid, where TransferRequest and ForceLogTruncation carry a nullable one, so a
        /// copy from them has to pick a value for null.
        /// </summary>
        [DataMember(Name = "nightlyJobTransactionId")]
        public Guid NightlyJobTransactionId { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "transferConfiguration")]
        public AgentTransferConfiguration TransferConfiguration { get; set; }

        [DataMember(Name = "storageConfiguration")]
        public AgentProtectionStorageConfiguration StorageConfiguration { get; set; }
    }
}
