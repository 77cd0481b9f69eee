using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The ids of a protected file on each host that protects it.
    /// </summary>
    [CollectionDataContract(Name = "hyperVServerFileIdInfos", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVServerFileIdInfoCollection : List<HyperVServerFileIdInfo>
    {
        public void AddHyperVServerFileIdInfo(Guid agentId, FileIdInfo fileId)
        {
            Add(new HyperVServerFileIdInfo { AgentId = agentId, ProtectedFileId = fileId });
        }
    }
}
