/*
 * Configuration kept for a master Core that replicates to this one. To the base id, host name and
 * creation date it adds a certificate thumbprint, the pairing state, contact details, request
 * settings and the statuses of the machines that master replicates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteMasterCoreConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteMasterCoreConfiguration : RemoteCoreConfiguration
    {
        /// <summary>
        /// A master Core met for the first time replicates no machine yet.
        /// </summary>
        public RemoteMasterCoreConfiguration()
        {
            // The base constructor runs first and stamps CreationDate with the current UTC time;
            // this one then starts an empty machine list. DataContractSerializer runs neither of
            // them.
            Agents = new List<RemoteCoreAgentInfoStatus>();
        }

        /// <summary>
        /// Stored as a plain string; this type does not check its format.
        /// </summary>
        [DataMember(Name = "clientCertificateThumbprint")]
        public string ClientCertificateThumbprint { get; set; }

        [DataMember(Name = "wasRequested")]
        public bool WasRequested { get; set; }

        [DataMember(Name = "state")]
        public ReplicationPairingState State { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }

        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        [DataMember(Name = "isReplicationOnlyRepositorySupported")]
        public bool IsReplicationOnlyRepositorySupported { get; set; }

        [DataMember(Name = "pairingRequestConfiguration")]
        public ReplicationPairingRequestConfiguration PairingRequestConfiguration { get; set; }


        [DataMember(Name = "agents")]
        public List<RemoteCoreAgentInfoStatus> Agents { get; set; }
    }
}
