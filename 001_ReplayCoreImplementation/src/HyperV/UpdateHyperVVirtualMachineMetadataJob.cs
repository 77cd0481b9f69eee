/*
 * Child background job that refreshes the cached metadata of one Hyper-V virtual machine agent. It
 * finds the agent by the first id in its request, clears the client's metadata, and then requests
 * the VM state metadata again. The job is cancelable, and it reports its state through the Summary
 * and Phase texts, with "none" as its progress unit name.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(
        BackgroundJobType.UpdateHyperVVirtualMachineMetadataJob,
        JobKind = BackgroundJobKind.ImmediatelyRunning,
        IsCancelable = true,
        JobProgressUnitName = "none")]
    public class UpdateHyperVVirtualMachineMetadataJob : ChildBackgroundJob
    {
        public UpdateHyperVVirtualMachineMetadataJob(UpdateHyperVVirtualMachineMetadataJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// The constructor accepts only this request type, so this cast back from the base request
        /// holds.
        /// </summary>
        public UpdateHyperVVirtualMachineMetadataJobRequest Request =>
            (UpdateHyperVVirtualMachineMetadataJobRequest)base.Request;


        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        protected override Action JobActionInternal => DoJob;

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(HyperVLocalization.Culture,
                HyperVLocalization.UpdateHyperVVirtualMachineMetadata, Request.VirtualMachineName);

            Phase = SafeFormatter.Format(HyperVLocalization.Culture,
                HyperVLocalization.PendingPhase);
        }

        private void DoJob()
        {
            Phase = SafeFormatter.Format(HyperVLocalization.Culture,
                HyperVLocalization.UpdatingMetadataPhase);

            // Only the first id in AgentIds is used. An id with no matching Hyper-V VM agent
            // throws AgentNotFoundException.
            var agentId = Request.AgentIds.FirstOrDefault();

            if (AgentsProvider.HyperVVirtualMachineAgents.TryGetValue(agentId, out IHyperVVirtualMachineAgent agent))
            {
                var client = agent.GetAgentClient() as IHyperVVirtualMachineAgentClient;

                // A client of any other type is logged as a warning, and the job ends without an
                // error and without touching the metadata.
                if (client != null)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    // Cancellation is checked before clearing and again before reloading, so a
                    // cancel between the two leaves the metadata cleared and not reloaded.
                    client.ClearMetadata();

                    CancellationToken.ThrowIfCancellationRequested();

                    client.GetVirtualMachineStateMetadata(CancellationToken);
                }
                else
                {
                    Logger.Warn(
                        "Cannot update metadata for the agent '{0}' because it has unexpected agent client type.", agentId);
                }
            }
            else
            {
                throw new AgentNotFoundException(agentId.ToString());
            }
        }
    }
}
