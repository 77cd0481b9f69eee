using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentPairingSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentPairingSettings
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "coreClientCertificateThumbprint")]
        public string CoreClientCertificateThumbprint { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "coreName")]
        public string CoreName { get; set; }

        [DataMember(Name = "serializedClientCertificate")]
        public string SerializedClientCertificate { get; set; }
    }
}
