/*
 * Describes a summary of one machine's recovery points as it goes over the management API. It
 * gives their count, the protected byte total, the oldest and newest timestamps, and the primary
 * and secondary repositories that hold them. Every member is a plain settable property and the
 * type does no computation, so whoever fills the object decides how the values agree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentRecoveryPointsInfoSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentRecoveryPointsInfoSettings
    {
        [DataMember(Name = "agentDisplayName")]
        public string AgentDisplayName { get; set; }

        [DataMember(Name = "isEC2Instance")]
        public bool IsEC2Instance { get; set; }

        [DataMember(Name = "isEncryptedByRepository")]
        public bool IsEncryptedByRepository { get; set; }

        /// <summary>
        /// Nullable, so the oldest and newest timestamps can be left unset, which a plain DateTime
        /// could not express.
        /// </summary>
        [DataMember(Name = "newestDateTimestamp")]
        public DateTime? NewestDateTimestamp { get; set; }

        [DataMember(Name = "oldestDateTimestamp")]
        public DateTime? OldestDateTimestamp { get; set; }

        /// <summary>
        /// Unsigned 64-bit, so the byte total can't be negative and can go past the largest signed
        /// long, up to 2^64 - 1.
        /// </summary>
        [DataMember(Name = "protectedDataBytes")]
        public ulong ProtectedDataBytes { get; set; }

        /// <summary>
        /// An unsigned 32-bit count; nothing here ties it to the two timestamps or to the byte
        /// total, so keeping them consistent falls to the code that fills the object.
        /// </summary>
        [DataMember(Name = "recoveryPointCount")]
        public uint RecoveryPointCount { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        /// <summary>
        /// The secondary repository members mirror the primary ones; the Guid and the enum are
        /// value types and can't be null, so only the name string can be null.
        /// </summary>
        [DataMember(Name = "secondaryRepositoryId")]
        public Guid SecondaryRepositoryId { get; set; }

        [DataMember(Name = "secondaryRepositoryName")]
        public string SecondaryRepositoryName { get; set; }

        [DataMember(Name = "repositoryType")]
        public RepositoryType RepositoryType { get; set; }

        [DataMember(Name = "secondaryRepositoryType")]
        public RepositoryType SecondaryRepositoryType { get; set; }
    }
}
