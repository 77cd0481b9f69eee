/*
 * Starts transfers outside the schedule: forced transfers of one or all protected machines, cloud
 * transfers, log truncation and resumed requests. Single-transfer calls return an
 * ITransferQueueEntry, ForceAllTransfers returns a TransferJobsInfo that gathers exceptions, and
 * the Forcing event carries the TransferRequest being forced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    public interface ITransferRequester
    {
        event EventHandler<Replay.Common.Contracts.Utilities.EventArgs<TransferRequest>> Forcing;
        /// <summary>
        /// nightlyJobTransactionId may be left out; it has the same nullable type as the field of
        /// that name on TransferRequest.
        /// </summary>
        ITransferQueueEntry ForceLogTruncation(IProtectedAgent agent, AgentProtectionGroupConfiguration protectionGroup, TargetComponentTypes target, Guid? nightlyJobTransactionId = null);
        TransferJobsInfo ForceAllTransfers(AgentIdsCollection agentIds, bool isBaseImage = false);
        ITransferQueueEntry ForceTransfer(IProtectedAgent agent, AgentProtectionGroupConfiguration protectionGroup, bool isBaseImage);
        void ForceTransfers(IProtectedAgent agent, IEnumerable<AgentProtectionGroupConfiguration> protectionGroups);
        void ResumeProtection(IEnumerable<TransferRequest> requests);
        ITransferQueueEntry ForceCloudTransfer(IProtectedAgent agent, AgentProtectionGroupConfiguration protectionGroup, bool isBaseImage);
    }
}
