/*
 * Parent background job that refreshes cached metadata for the Hyper-V virtual machines attached
 * to protected shared VHDX disks in a cluster. DoJob reads the cluster agent's summary metadata
 * and collects each such VM that has an agent and already has cached metadata. It then creates one
 * UpdateHyperVVirtualMachineMetadataJob child per VM and runs the children one at a time. Progress
 * counts completed children and is recomputed whenever a child changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(
        BackgroundJobType.UpdateSharedVhdxMetadataJob,
        JobKind = BackgroundJobKind.ImmediatelyRunning,
        IsCancelable = true,
        JobProgressUnitName = "none")]
    public class UpdateSharedVhdxMetadataJob : ParentBackgroundJob
    {
        public UpdateSharedVhdxMetadataJob(UpdateSharedVhdxMetadataJobRequest request) : base(request)
        {
        }

        public UpdateSharedVhdxMetadataJobRequest Request => (UpdateSharedVhdxMetadataJobRequest)base.Request;

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        protected override Action JobActionInternal => DoJob;

        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            var childBackgroundJobs = ChildJobs.ToArray();
            // Recounts over a ToArray copy of ChildJobs; e.g. 2 completed out of 5 children sets
            // Progress to 2.
            Progress = (ulong)childBackgroundJobs.Count(job => job.Status.IsCompleted());
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(HyperVLocalization.Culture,
                HyperVLocalization.UpdateSharedVhdxMetadata, Request.ClusterName);
        }

        private void DoJob()
        {
            var agentId = Request.AgentIds.FirstOrDefault();

            if (!AgentsProvider.HyperVClusterAgents.TryGetValue(agentId, out IHyperVClusterAgent hyperVClusterAgent))
            {
                throw new AgentNotFoundException(agentId.ToString());
            }

            // The cached summary metadata is preferred; a fresh fetch happens only when the cache
            // returns null.
            var clusterMetadata = hyperVClusterAgent.GetCachedSummaryMetadata()
                                  ?? hyperVClusterAgent.GetSummaryMetadata(CancellationToken);

            // Unprotected shared disks are ignored. Each remaining disk contributes the ids of its
            // attached VMs, so one VM can appear under several disks.
            List<GuidCollection> virtualMachinesInGroup =
                clusterMetadata.HyperVServerMetadata.SharedVirtualDisks.Where(sd => sd.IsProtected)
                    .Select(sd => sd.VirtualMachineIds).ToList();

            CancellationToken.ThrowIfCancellationRequested();

            var vmToUpdate = new Dictionary<Guid, string>();

            foreach (GuidCollection collection in virtualMachinesInGroup)
            {
                foreach (Guid vmId in collection)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    var agent = hyperVClusterAgent.GetVirtualMachineAgent(vmId);

                    if (agent == null)
                    {
                        continue;
                    }

                    var client = agent.GetAgentClient() as IHyperVVirtualMachineAgentClient;

                    // VMs without cached metadata are skipped, so only metadata that already
                    // exists gets refreshed.
                    if (client == null || !client.HasCachedMetadata())
                    {
                        continue;
                    }

                    // Keyed by VM id, so a VM on two protected disks gets only one child job. The
                    // value is the display name used in the child's summary.
                    if (!vmToUpdate.ContainsKey(vmId))
                    {
                        vmToUpdate.Add(vmId, agent.DisplayName);
                    }
                }
            }

            CancellationToken.ThrowIfCancellationRequested();

            CreateUpdateHyperVVmMetadataChildJob(vmToUpdate);

            RunUpdateHyperVVmMetadataChildJob();
        }

        private void CreateUpdateHyperVVmMetadataChildJob(
            Dictionary<Guid, string> virtualMachines)
        {
            foreach (var vm in virtualMachines)
            {
                // Each child targets one VM agent and names this job as its parent.
                var request = new UpdateHyperVVirtualMachineMetadataJobRequest
                {
                    AgentIds = new AgentIdsCollection { vm.Key },
                    ParentBackgroundJob = this,
                    VirtualMachineName = vm.Value
                };

                IChildBackgroundJob job = BackgroundJobInstanceBuilder.CreateJob(request);
                AddChildJob(job);
            }
        }

        private void RunUpdateHyperVVmMetadataChildJob()
        {
            // Children run sequentially: each is started and waited on before the next begins, and
            // cancellation is checked before each start.
            foreach (var job in ChildJobs.Where(j => j is UpdateHyperVVirtualMachineMetadataJob)
                .Cast<UpdateHyperVVirtualMachineMetadataJob>())
            {
                try
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    job.StartJob();
                    job.Wait();
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn("Update Hyper-V virtual machine metadata job has been cancelled. Updated VM's metadata: {0} of {1}",
                        Progress, TotalWork);

                    // On cancel, TotalWork is cut down to the Progress reached so far before the
                    // exception is rethrown, e.g. 3 of 7 becomes 3 of 3. Other exceptions from a
                    // child end the loop without this adjustment.
                    TotalWork = Progress;

                    throw;
                }
            }
        }
    }
}
