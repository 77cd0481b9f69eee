/*
 * The answer to a pending pairing request. It states whether the request was approved, an optional
 * Core id to replace, the host, the contact details and comments sent back, and the pending
 * machines it covers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "pendingReplicationPairingResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PendingReplicationPairingResponse
    {
        /// <summary>
        /// Guid.Empty unless set.
        /// </summary>
        [DataMember(Name = "replaceExistingCoreId")]
        public Guid ReplaceExistingCoreId { get; set; }


        /// <summary>
        /// False by default, so a response whose flag was never set reads as not approved.
        /// </summary>
        [DataMember(Name = "approved")]
        public bool Approved { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }

        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        [DataMember(Name = "pendingAgents")]
        public PendingReplicationAgents PendingAgents { get; set; }
    }
}
