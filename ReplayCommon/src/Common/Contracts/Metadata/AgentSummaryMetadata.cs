using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentSummaryMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSummaryMetadata
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "oSPath")]
        public string OSPath { get; set; }
    }
}
