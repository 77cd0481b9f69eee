using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteSlaveCoreConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteSlaveCoreConfiguration : RemoteCoreConfiguration
    {
        /// <summary>
        /// A target Core met for the first time: its pairing status still to be filled in (the factory sets its state in
        /// place), and no replication schedule, so replication runs at any time.
        /// </summary>
        public RemoteSlaveCoreConfiguration()
        {
            PairingStatus = new ReplicationPairingStatus();
            Policy = new ReplicationPolicy();
        }

        [DataMember(Name = "uri")]
        public Uri Uri { get; set; }

        [DataMember(Name = "wasRequested")]
        public bool WasRequested { get; set; }

        [DataMember(Name = "cacheLifetime")]
        public TimeSpan CacheLifetime { get; set; }

        [DataMember(Name = "pairingStatus")]
        public ReplicationPairingStatus PairingStatus { get; set; }

        [DataMember(Name = "policy")]
        public ReplicationPolicy Policy { get; set; }

        [DataMember(Name = "isReplicationOnlyRepositorySupported")]
        public bool IsReplicationOnlyRepositorySupported { get; set; }
    }
}
