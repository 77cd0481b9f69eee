using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [DataContract(Name = "replicationPairingState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ReplicationPairingState
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        None,
        [EnumMember]
        Pairing,
        [EnumMember]
        PairingPending,
        [EnumMember]
        RemotePairingPending,
        [EnumMember]
        Requested,
        [EnumMember]
        Paired,
        /// <summary>
        /// Keeps the value it had when Connected was placed before it.
        /// </summary>
        [EnumMember]
        Established = Paired + 2,
        [EnumMember]
        ReplicationEstablished,
        [EnumMember]
        ActiveReplicationPairing,
        [EnumMember]
        ReplicationPaused,
        [EnumMember]
        ReplicationDenied,
        [EnumMember]
        Rejected,
        [EnumMember]
        Ignored,
        [EnumMember]
        Forbidden,
        [EnumMember]
        Unpaired,
        [EnumMember]
        RemovedFromReplication,
        [EnumMember]
        RemoteAgentRemoved,
        [EnumMember]
        FailoverInProgress,
        [EnumMember]
        Deleted,
        [EnumMember]
        DeletedPermanently,
        [EnumMember]
        ConnectionLost,

        /// <summary>
        /// The same state as ReplicationEstablished, as the replicated machines check it (kept last, so that no other value
        /// moves).
        /// </summary>
        Connected = ReplicationEstablished
    }
}
