/*
 * Wraps a single ReplicationPairingStatus as the pairing status reported for a master Core, so the
 * status travels under its own contract name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "masterCorePairingStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MasterCorePairingStatus
    {
        [DataMember(Name = "status")]
        public ReplicationPairingStatus Status { get; set; }
    }
}
