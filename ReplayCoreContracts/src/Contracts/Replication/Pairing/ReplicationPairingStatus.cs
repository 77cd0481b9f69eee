/*
 * Reports how a pairing with another Core stands: host, version, pairing state, reachability,
 * contact details, any server error, the replicated machines' statuses and licence info. Clone
 * gives a copy whose machine list can change without touching the source.
 */
using System;
using Replay.Core.Contracts.Replication.Status;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Pairing
{
    [Serializable]
    [DataContract(Name = "replicationPairingStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPairingStatus : ICloneable
    {
        /// <summary>
        /// The replicated machines are added as the status is gathered.
        /// </summary>
        public ReplicationPairingStatus()
        {
            // Created empty here, but DataContractSerializer skips constructors, so a received
            // status can hold null. Clone keeps that null.
            Agents = new List<RemoteCoreAgentInfoStatus>();
        }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "state")]
        public ReplicationPairingState State { get; set; }

        [DataMember(Name = "isReachable")]
        public bool IsReachable { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }

        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        [DataMember(Name = "errorDetails")]
        public WCFClientBase.ServerError ErrorDetails { get; set; }

        [DataMember(Name = "wasRequested")]
        public bool WasRequested { get; set; }


        [DataMember(Name = "agents")]
        public List<RemoteCoreAgentInfoStatus> Agents { get; set; }

        [DataMember(Name = "replicationLicenseInfo")]
        public ReplicationLicenseInfo ReplicationLicenseInfo { get; set; }
        
        public object Clone()
        {
            // MemberwiseClone copies each field as is, so every reference-typed member other than
            // Agents stays shared with the original.
            var clone = (ReplicationPairingStatus)MemberwiseClone();
            // A new list holds the same RemoteCoreAgentInfoStatus objects. Adding or removing
            // entries on the clone leaves the source list alone, but a change made to an entry
            // shows in both.
            clone.Agents = Agents == null ? null : new List<RemoteCoreAgentInfoStatus>(Agents);
            return clone;
        }
    }
}
