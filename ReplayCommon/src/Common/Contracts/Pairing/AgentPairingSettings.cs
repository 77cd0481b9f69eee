/*
 * Carries what pairing an agent with a Core sends. It includes both ids, the Core's name, the
 * thumbprint and serialized form of the Core's client certificate, and the deduplication server
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Pairing
{
    [DataContract(Name = "agentPairingSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentPairingSettings
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        /// <summary>
        /// Identifies the Core's client certificate, which SerializedClientCertificate carries in
        /// full.
        /// </summary>
        [DataMember(Name = "coreClientCertificateThumbprint")]
        public string CoreClientCertificateThumbprint { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "coreName")]
        public string CoreName { get; set; }

        [DataMember(Name = "serializedClientCertificate")]
        public string SerializedClientCertificate { get; set; }

        /// <summary>
        /// Holds a host, port, user and password, so this object carries a password.
        /// </summary>
        [DataMember(Name = "o3eCredentials")]
        public CommonO3ECredentials O3ECredentials { get; set; }
    }
}
