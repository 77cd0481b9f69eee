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
    public interface IReplicatedAgent : IAgent
    {
        Guid ReplicatedFromCoreId { get; }
        void ChangeAgentReplicatedCoreInfo(RemoteCoreSummaryInfo info);
        void SetReplicatedAgentRepository(Guid repositoryId);
        void SetAgentDataStoreStatus(bool enableSafeDataStoring);
        void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo);
        void WriteReplicatedAgentData(RemoteReplicatedAgentData agentData);
        void ChangeAgentName(string newName);
        void SetPendingFailover(bool isPendingFailover);
    }
}
