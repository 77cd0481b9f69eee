/*
 * Adds one Hyper-V virtual machine agent as a child job under a server or cluster agent. DoJob
 * takes the machine id from the descriptor's host URI. ProtectVirtualMachine then finds the owning
 * server agent; on a cluster, this is the active node whose metadata shows it owns the VM. It
 * reads the VM summary from cached or freshly fetched metadata and asks the agents service to add
 * the agent, passing a callback that protects SMB servers through the parent job. It then stores
 * the auto-protect flag and syncs the cluster's protection settings. Failures are recorded on the
 * job rather than rethrown, and an agent this run created is deleted again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.VSphere;
using Replay.Localization.Base.Contracts;
using WCFClientBase;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(BackgroundJobType.ProtectHyperVVirtualMachine,
                             IsCancelable       = true,
                             JobProgressUnitName = "none")]
    public class ProtectHyperVVirtualMachineJob : ChildBackgroundJob
    {
        public ProtectHyperVVirtualMachineJob(ProtectHyperVVirtualMachineJobRequest request) : base(request)
        {
        }

        public ProtectHyperVVirtualMachineJobRequest Request
        {
            // The cast holds because the only constructor accepts a
            // ProtectHyperVVirtualMachineJobRequest.
            get { return (ProtectHyperVVirtualMachineJobRequest)base.Request; }
        }

        /// <summary>
        /// Used by DoJob, ProtectSmbServerIfNeeded and FindOwnerAgent without a null check, so it
        /// must be assigned before the job runs.
        /// </summary>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IHyperVAgentsService HyperVAgentsService { get; set; }

        protected override Action JobActionInternal
        {
            get { return DoJob; }
        }

        protected override void InitializeJobInternal()
        {
            // Requires Request.VirtualMachineAgentRequest.Descriptor to be non-null already at
            // initialization.
            Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingVirtualMachine, Request.VirtualMachineAgentRequest.Descriptor.DisplayName);
            Phase = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.PendingPhase);
        }


        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",Justification = "Exception is logged and stored for future access. Child job should not fail other child jobs.")]
        private void DoJob()
        {
            var virtualMachineAgentRequest = Request.VirtualMachineAgentRequest;
            // Any credentials on the incoming descriptor are replaced with a new
            // MetadataCredentials instance before the agent is added.
            virtualMachineAgentRequest.Descriptor.MetadataCredentials = new MetadataCredentials();
            // The id comes from HostUri, not Descriptor.Id. Guid.Parse runs outside the try, so a
            // location that does not yield a GUID throws out of DoJob instead of being recorded as
            // the failure reason.
            Guid machineId = Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(virtualMachineAgentRequest.Descriptor.HostUri));
            Phase = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingPhase);


            // The snapshot is taken before protection so the catch block can tell whether the
            // agent under this id was created by this run.
            bool virtualMachineAgentExists = AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(virtualMachineAgentRequest.Descriptor.Id);
            try
            {
                ProtectVirtualMachine(machineId, virtualMachineAgentRequest);
            }
            catch (Exception ex)
            {
                FailureReasonException = ex;
                Status = Replay.Reporting.Contracts.JobStatus.Failed;

                Guid virtualMachineId = Request.VirtualMachineAgentRequest.Descriptor.Id;
                IHyperVVirtualMachineAgent virtualMachineAgent;
                // Only an agent that did not exist before and exists now is deleted, so a failed
                // re-protection never removes an agent that was already there.
                if (!virtualMachineAgentExists && AgentsProvider.HyperVVirtualMachineAgents.TryGetValue(virtualMachineId, out virtualMachineAgent))
                {
                    virtualMachineAgent.Delete(false, false);
                }
            }
        }

        private void ProtectVirtualMachine(Guid virtualMachineId, AddAgentRequest addAgentRequest)
        {
            try
            {
                IHyperVServerAgent ownerAgent = FindOwnerAgent(virtualMachineId);

                AgentMetadata cachedMetadata = ownerAgent.GetCachedMetadata(true);
                // The cached metadata is tried first. If the cache is null or does not list the
                // VM, fresh metadata is fetched with the job's cancellation token. SingleOrDefault
                // throws if two entries share the id.
                HyperVVirtualMachineSummary vmSummary = (cachedMetadata != null ? cachedMetadata.HyperVServerMetadata.VirtualMachines.SingleOrDefault(vm => vm.Id == virtualMachineId) : null) ??
                                                        ownerAgent.GetMetadata(CancellationToken).HyperVServerMetadata.VirtualMachines.SingleOrDefault(vm => vm.Id == virtualMachineId);
                if (vmSummary == null)
                {
                    throw new VirtualMachineNotExistsException(string.Format(System.Globalization.CultureInfo.InvariantCulture, HyperVLocalization.ErrorVirtualMachineNotExist, virtualMachineId, ownerAgent.HostName));
                }

                // ProtectSmbServerIfNeeded is handed over as a callback; the agents service
                // decides whether and when to call it.
                IHyperVVirtualMachineAgent virtualMachineAgent = HyperVAgentsService.AddHyperVVirtualMachineAgent(ownerAgent, addAgentRequest, vmSummary, ProtectSmbServerIfNeeded);
                virtualMachineAgent.Configuration.HyperVVirtualMachineProtectionSettings.Change(s => s.IsAutoProtected = Request.IsAutoProtected, true);
                SyncVirtualMachineProtectionSettings(ownerAgent);
            }
            catch (ClientServerErrorException ex)
            {
                // Only a VirtualMachineCorruptedException wrapped in the client/server error is
                // handled; every other error is rethrown with its original stack.
                if ((ex.InnerException is VirtualMachineCorruptedException) == false)
                {
                    throw;
                }

                var eventData = new HyperVEventDetailsInfo(addAgentRequest.Descriptor.DisplayName);
                EventGenerator.GenerateEvent<HyperVMachineCorruptedEvent, HyperVEventDetailsInfo>(eventData);
                // The corrupted-machine event is raised first, and then the inner exception is
                // thrown so DoJob records the specific cause.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Starts one task per SMB host that has no protected agent with that host name, then
        /// blocks until all finish. An empty list returns at once. ParentJob must implement
        /// ISmbServerProtector, and a failing child surfaces from Task.WaitAll as an
        /// AggregateException.
        /// </summary>
        private void ProtectSmbServerIfNeeded(AgentDescriptor agentDescriptor, Common.Contracts.CollectionDataContracts.StringCollection smbServers, AgentProtectionStorageConfiguration storageConfig)
        {
            var tasks = new List<Task>();
            foreach (string ownerHost in smbServers)
            {
                if (AgentsProvider.ProtectedAgents.FindByHostName(ownerHost, null) != null)
                {
                    continue;
                }

                // Each iteration has its own foreach variable, so every task receives its own host
                // name.
                tasks.Add(Task.Factory.StartNew(() => ((ISmbServerProtector)ParentJob).RunProtectSmbServerChildJob(agentDescriptor, ownerHost, storageConfig)));
            }

            Task.WaitAll(tasks.ToArray());
        }

        private void SyncVirtualMachineProtectionSettings(IHyperVServerAgent hyperVServer)
        {
            IHyperVClusterAgent hyperVCluster = hyperVServer.ClusterAgent;
            // Only servers that belong to a cluster are synced. If no metadata can be obtained, an
            // error is logged and the job continues without syncing.
            if (hyperVCluster != null)
            {
                // The metadata fetch uses CancellationToken.None, while the sync itself uses the
                // job's token.
                AgentMetadata metadata = hyperVCluster.GetCachedMetadata(true) ?? hyperVCluster.GetMetadata(System.Threading.CancellationToken.None);
                if (metadata == null)
                {
                    Logger.Error("Can't get metadata for {0} cluster.", hyperVCluster.DisplayName);
                    return;
                }

                hyperVCluster.SyncVirtualMachineProtectionSettings(CancellationToken, metadata.HyperVServerMetadata.VirtualMachines);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should be")]
        private IHyperVServerAgent FindOwnerAgent(Guid virtualMachineId)
        {
            IHyperVServerAgent hyperVServerAgent = AgentsProvider.HyperVServerAgents[Request.ServerId];

            // For a cluster, the first active node whose summary metadata shows it owns the VM
            // replaces the cluster agent. If no node matches, the cluster agent itself is
            // returned.
            if (hyperVServerAgent.IsCluster)
            {
                ICollection<IHyperVServerAgent> nodeAgents = hyperVServerAgent.ClusterAgent.ActiveClusterNodes;
                foreach (IHyperVServerAgent nodeAgent in nodeAgents)
                {
                    try
                    {
                        AgentSummaryMetadata metadata = nodeAgent.GetCachedSummaryMetadata() ?? nodeAgent.GetSummaryMetadata(CancellationToken);
                        if (metadata == null)
                        {
                            continue;
                        }

                        if (IsHostOwnsVirtualMachines(nodeAgent.HostName, metadata.HyperVServerMetadata.VirtualMachines.Where(vm => vm.Id == virtualMachineId)))
                        {
                            hyperVServerAgent = nodeAgent;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A node that fails is logged as a warning and the next node is tried.
                        Logger.WarnException(ex, "Failed to get cluster metadata from node {0}", nodeAgent.DisplayName);
                    }
                }
            }

            // Null only if the lookup by ServerId yielded null.
            if (hyperVServerAgent == null)
            {
                throw new AgentNotFoundException(string.Format(System.Globalization.CultureInfo.InvariantCulture, HyperVLocalization.ErrorOwnerAgentNotFound, virtualMachineId));
            }

            return hyperVServerAgent;
        }

        /// <summary>
        /// First compares each VM's OwnerNode to the host name, ignoring case; for example, "NODE1"
        /// matches "node1". Failing that, it resolves the host's addresses and compares each one to
        /// OwnerNode. An empty sequence gives false after the lookup.
        /// </summary>
        private static bool IsHostOwnsVirtualMachines(string hyperVServerHostName, IEnumerable<HyperVVirtualMachineSummary> virtualMachines)
        {
            if (virtualMachines.Any(vm => string.Equals(vm.OwnerNode, hyperVServerHostName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            var hostAddresses = NetworkHelper.GetMachineAddresses(hyperVServerHostName);

            return virtualMachines.Any(vm => hostAddresses.Any(address => string.Equals(address, vm.OwnerNode, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
