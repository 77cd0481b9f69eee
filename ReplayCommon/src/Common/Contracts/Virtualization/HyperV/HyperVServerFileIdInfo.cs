using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The id that one Hyper-V host's agent gave a protected file.
    /// </summary>
    [DataContract(Name = "hyperVServerFileIdInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVServerFileIdInfo
    {
        [DataMember(Name = "agentId", Order = 1)]
        public Guid AgentId { get; set; }

        [DataMember(Name = "protectedFileId", Order = 2)]
        public FileIdInfo ProtectedFileId { get; set; }
    }
}
