using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using WCFClientBase;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// A server related to a Hyper-V host or virtual machine (an SMB server holding its files, a
    /// cluster node), with the agent that protects it if any.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ServerInfo
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public AgentType AgentType { get; set; }

        [DataMember]
        public MachineFlags MachineFlags { get; set; }

        [DataMember]
        public AgentStatus Status { get; set; }

        [DataMember]
        public ServerError Error { get; set; }
    }
}
