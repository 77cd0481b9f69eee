/*
 * Pairing message that adds, to the base pairing data, the id of an existing Core to replace. It
 * stays Guid.Empty when none is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "replicationPairingDemand", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPairingDemand : ReplicationPairing
    {
        [DataMember(Name = "replaceExistingCoreId")]
        public Guid ReplaceExistingCoreId { get; set; }
    }
}
