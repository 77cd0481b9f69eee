/*
 * Describes a source Core as seen from the Core that receives its replicas: identity, pairing
 * state, contact and certificate details, version, sync and repository support flags, and the
 * machines it replicates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication.Status
{
    [Serializable]
    [DataContract(Name = "remoteMasterCoreInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteMasterCoreInfo
    {
        /// <summary>
        /// The replicated machines are added as the information is gathered.
        /// </summary>
        public RemoteMasterCoreInfo()
        {
            Agents = new List<RemoteCoreAgentInfo>();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        /// <summary>
        /// A ReplicationPairingState like the one RemoteSlaveCoreInfo carries, so both views
        /// describe pairing with the same values.
        /// </summary>
        [DataMember(Name = "state")]
        public ReplicationPairingState State { get; set; }

        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }

        /// <summary>
        /// Kept as a string and never parsed by the class, so comparisons with it are plain text
        /// comparisons.
        /// </summary>
        [DataMember(Name = "clientCertificateThumbprint")]
        public string ClientCertificateThumbprint { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        [DataMember(Name = "wasRequested")]
        public bool WasRequested { get; set; }

        /// <summary>
        /// A System.Version, so versions compare field by field; it is null until set.
        /// </summary>
        [DataMember(Name = "version")]
        public Version Version { get; set; }

        /// <summary>
        /// A plain bool that defaults to false.
        /// </summary>
        [DataMember(Name = "isInSyncState")]
        public bool IsInSyncState { get; set; }

        [DataMember(Name = "isReplicationOnlyRepositorySupported")]
        public bool IsReplicationOnlyRepositorySupported { get; set; }


        /// <summary>
        /// Filled with RemoteCoreAgentInfo entries; a new instance starts empty, but
        /// DataContractSerializer does not run the constructor, so a received message without this
        /// member leaves it null.
        /// </summary>
        [DataMember(Name = "agents")]
        public List<RemoteCoreAgentInfo> Agents { get; set; }
    }
}
