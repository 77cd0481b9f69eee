/*
 * Base contract for pairing messages, holding the remote Core's summary and a client certificate
 * as a string. ReplicationPairingDemand and ReplicationPairingRequest extend it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "replicationPairing", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPairing
    {
        [DataMember(Name = "remoteCoreSummaryInfo")]
        public RemoteCoreSummaryInfo RemoteCoreSummaryInfo { get; set; }

        [DataMember(Name = "clientCertificate")]
        public string ClientCertificate { get; set; }
    }
}
