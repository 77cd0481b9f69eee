/*
 * Pairing message that adds a customer id and an email address to the remote Core summary and
 * client certificate carried by ReplicationPairing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "replicationPairingRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPairingRequest : ReplicationPairing
    {
        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }

        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }
    }
}
