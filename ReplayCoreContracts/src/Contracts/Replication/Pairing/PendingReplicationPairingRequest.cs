/*
 * Holds a pairing request that waits for an answer, under its own id, together with the
 * add-machines request that goes with it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "pendingReplicationPairingRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PendingReplicationPairingRequest
    {
        /// <summary>
        /// A pending request lists the machines still waiting for an answer.
        /// </summary>
        public PendingReplicationPairingRequest()
        {
            // AgentsRequest is created empty while Request stays null. DataContractSerializer does
            // not run this constructor, so received data keeps what was sent.
            AgentsRequest = new AddAgentsRequest();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "request")]
        public ReplicationPairingRequest Request { get; set; }


        [DataMember(Name = "agentsRequest")]
        public AddAgentsRequest AgentsRequest { get; set; }
    }
}
