/*
 * Gives a compact view of one remote Core: its id, its host name and a RemoteCoreAgentInfoSummary
 * for each machine replicated with it, without the fuller detail of RemoteMasterCoreInfo or
 * RemoteSlaveCoreInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication.Status
{
    [Serializable]
    [DataContract(Name = "replicationCoreSummaryInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationCoreSummaryInfo
    {
        /// <summary>
        /// The replicated machines are added as the summary is gathered.
        /// </summary>
        public ReplicationCoreSummaryInfo()
        {
            Agents = new List<RemoteCoreAgentInfoSummary>();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }


        /// <summary>
        /// Starts empty on a new instance; a received message that lacks this member leaves it
        /// null, since the serializer does not call the constructor.
        /// </summary>
        [DataMember(Name = "agents")]
        public List<RemoteCoreAgentInfoSummary> Agents { get; set; }
    }
}
