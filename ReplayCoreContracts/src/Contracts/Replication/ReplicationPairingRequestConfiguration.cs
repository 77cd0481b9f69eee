/*
 * Sends a pairing state for the request with the given identifier; both members are plain values,
 * so an unset Id is Guid.Empty and an unset state is the enum's zero value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationPairingRequestConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPairingRequestConfiguration
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "requestState")]
        public ReplicationPairingState RequestState { get; set; }
    }
}
