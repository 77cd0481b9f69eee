/*
 * Defines the bundle of a replicated machine's settings and data that
 * ISlaveCoreAgent.UpdateAgentInfo takes: protection, retention, transfer, SQL, log truncation,
 * Exchange and recovery point check settings, plus its client certificate, encryption key and
 * replicated data.
 */
using System;
using Replay.Core.Contracts.Transfer;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.LogTruncation;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Sql;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "remoteReplicatedAgentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteReplicatedAgentInfo
    {
        /// <summary>
        /// Creates an empty RemoteReplicatedAgentData so that code building an instance can fill
        /// its members without a null check; every other member starts null.
        /// </summary>
        public RemoteReplicatedAgentInfo()
        {
            // DataContractSerializer does not run constructors when it rebuilds an object, so
            // after deserialization this member is null if the sender left it out; readers should
            // not count on this line having run.
            RemoteReplicatedAgentData = new RemoteReplicatedAgentData();
        }

        [DataMember(Name = "agentProtectionConfiguration")]
        public AgentProtectionConfiguration AgentProtectionConfiguration { get; set; }

        [DataMember(Name = "agentProtectionSettings")]
        public AgentProtectionSettings AgentProtectionSettings { get; set; }

        [DataMember(Name = "remoteReplicatedAgentData")]
        public RemoteReplicatedAgentData RemoteReplicatedAgentData { get; set; }

        /// <summary>
        /// Held as a string, so whoever reads it must turn it back into a certificate; this class
        /// does no parsing.
        /// </summary>
        [DataMember(Name = "serializedAgentClientCertificate")]
        public string SerializedAgentClientCertificate { get; set; }

        [DataMember(Name = "agentRetentionPolicy")]
        public AgentRetentionPolicy AgentRetentionPolicy { get; set; }

        [DataMember(Name = "agentTransferConfiguration")]
        public AgentTransferConfiguration AgentTransferConfiguration { get; set; }

        [DataMember(Name = "agentSqlSettings")]
        public AgentSqlSettings AgentSqlSettings { get; set; }

        [DataMember(Name = "agentLogTruncationSettings")]
        public AgentLogTruncationSettings AgentLogTruncationSettings { get; set; }

        [DataMember(Name = "agentExchangeServerSettings")]
        public AgentExchangeServerSettings AgentExchangeServerSettings { get; set; }

        [DataMember(Name = "agentRecoveryPointCheckSettings")]
        public AgentRecoveryPointCheckSettings AgentRecoveryPointCheckSettings { get; set; }

        /// <summary>
        /// The machine's encryption key, exported so that the replica can read its recovery points.
        /// </summary>
        [DataMember(Name = "encryptionKey")]
        public ExportedKey EncryptionKey { get; set; }
    }
}
