/*
 * One agent's data as a data contract: the id of the Core that owns it, its count of protected
 * bytes and its details.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.CloudCommunication
{
    [Serializable]
    [DataContract(Name = "bulkAgentData", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BulkAgentData
    {
        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        /// <summary>
        /// Unsigned here, while BulkRepositoryData keeps its protected bytes as a signed long.
        /// </summary>
        [DataMember(Name = "protectedDataBytes")]
        public ulong ProtectedDataBytes { get; set; }

        [DataMember(Name = "agentDetailsInfo")]
        public AgentDetailsInfo AgentDetailsInfo { get; set; }
    }
}
