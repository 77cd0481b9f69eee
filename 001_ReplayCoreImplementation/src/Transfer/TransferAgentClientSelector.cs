/*
 * Picks the transfer agent client for one transfer group item in this order: a Hyper-V cluster
 * agent's own client, then a cloud client, then a direct-to-target client, then a regular client.
 * Hyper-V virtual machine clients receive the protected agent in every branch.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.VSphere;

namespace Replay.Core.Implementation.Transfer
{
    public class TransferAgentClientSelector : ITransferAgentClientSelector
    {
        public ITransferAgentClient GetTransferAgentClient(TransferGroupItem transferGroupItem)
        {
            IProtectedAgent protectedAgent = transferGroupItem.Parameters.Agent;
            var hyperVClusterAgent = protectedAgent as IHyperVClusterAgent;
            if (hyperVClusterAgent != null)
            {
                return hyperVClusterAgent.TransferAgentClient;
            }

            var agentClient = protectedAgent.GetAgentClient();

            var hypervAgentClient = agentClient as HyperVVirtualMachineAgentClient;

            // Cloud transfer wins over direct-to-target when both flags are set, but only for
            // cloud repositories. With any other repository, the direct-to-target flag is checked
            // next.
            if (transferGroupItem.Parameters.TransferConfiguration.EnableCloudTransfer && transferGroupItem.Parameters.Repository is ICloudRepository)
            {
                return hypervAgentClient != null ? hypervAgentClient.GetCloudTransferAgentClient(protectedAgent) : agentClient.GetCloudTransferAgentClient();
            }
            else if (transferGroupItem.Parameters.TransferConfiguration.EnableDirectToTargetTransfer)
            {
                 return hypervAgentClient != null ? hypervAgentClient.GetDirectToTargetTransferAgentClient(protectedAgent) : agentClient.GetDirectToTargetTransferAgentClient();
            }
            else
            {
                // Only in the regular branch do ESX virtual machine clients get a process
                // description built from the parameters' Id and the Transfer job type.
                var esxAgentClient = agentClient as EsxVirtualMachineAgentClient;
                if (esxAgentClient != null)
                {
                    return esxAgentClient.GetTransferAgentClient(new Common.Contracts.Export.VMProxyProcessDescription(transferGroupItem.Parameters.Id, Common.Contracts.Export.ProcessJobType.Transfer));
                }
                return hypervAgentClient != null ? hypervAgentClient.GetTransferAgentClient(protectedAgent) : agentClient.GetTransferAgentClient();
            }
        }
    }
}
