/*
 * Represents one Hyper-V host on the core side: it finds the virtual machine agents whose parent
 * is this host, tracks whether the host belongs to a cluster, and repairs, deletes and describes
 * the host. Each successful GetMetadata call starts background auto-protection of new virtual
 * machines, moves clustered machines to their reported owner node, and removes pairings for
 * machines now owned by another node. Auto-protection runs on at most one task per instance. The
 * task is guarded by a double-checked lock and filters candidates, builds an add-agents job, drops
 * machines that are not ready, and marks the rest as ignored before pushing the job. The parent
 * cluster ID is Guid.Empty until Initialize restores it from stored settings or the ClusterAgent
 * setter assigns it, so IsCluster is false before then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.Export;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Agents
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    public class HyperVServerAgent : BaseHyperVAgent, IHyperVServerAgent, IHypervisorAgent
    {
        // This synchronize locks access to _virtualMachinesAutoprotectionTask
        private readonly object _virtualMachinesAutoprotectionTaskGate = new object();
        /// <summary>
        /// Holds the most recent auto-protection task, or null before the first start; it is
        /// replaced only after the previous task has completed.
        /// </summary>
        private Task _virtualMachinesAutoprotectionTask;
        /// <summary>
        /// Lazily resolved cluster agent, cached by the ClusterAgent getter or set directly by its
        /// setter.
        /// </summary>
        private IHyperVClusterAgent _clusterAgent;

        /// <summary>
        /// Guid.Empty means no parent cluster; otherwise the ID is persisted in protection settings
        /// and restored in Initialize.
        /// </summary>
        private Guid _parentClusterAgentId;

        public HyperVServerAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId, agentClient, machineFlags)
        {
        }

        /// <summary>
        /// Read here only to get ParallelProtectVirtualMachineJobsCount for auto-protection jobs.
        /// </summary>
        [ExternalDependency]
        public IHyperVService HyperVService { get; set; }

        public override AgentType AgentType
        {
            get
            {
                return AgentType.HyperVServer;
            }
        }

        public override MachineFlags MachineFlags
        {
            get
            {
                // Every Hyper-V server agent reports the IsFile flag on top of whatever flags the
                // base class holds.
                return base.MachineFlags | MachineFlags.IsFile;
            }
        }

        public override bool IsCluster
        {
            get
            {
                // Both conditions are required, so a machine carrying the IsCluster flag but with
                // no stored parent ID is treated as standalone.
                return _parentClusterAgentId != Guid.Empty && this.MachineFlags.HasFlag(MachineFlags.IsCluster);
            }
        }

        public ICollection<IHyperVVirtualMachineAgent> VirtualMachineAgents
        {
            get
            {
                // Builds a new list on every call by scanning all Hyper-V virtual machine agents
                // and keeping those whose parent equals this agent, where equality is by Id.
                return
                    this.AgentsProvider.HyperVVirtualMachineAgents.Values
                        .Where(x => this.Equals(x.GetParentHyperVServerAgent()))
                        .ToList();
            }
        }

        public IConfigurator<AgentHyperVServerProtectionSettings> HyperVProtectionSettings
        {
            // Clustered nodes read and change the cluster's settings, so auto-protection options
            // and the ignored-machines list are shared by all nodes of that cluster.
            get { return IsCluster ? ClusterAgent.Configuration.HyperVServerProtectionSettings : Configuration.HyperVServerProtectionSettings; }
        }

        /// <summary>
        /// Gets parent cluster agent's ID.
        /// </summary>
        public override Guid ParentClusterId
        {
            get { return _parentClusterAgentId; }
        }

        public string HostName
        {
            get
            {
                // Only the host part of the URI is kept; it is compared against owner node names
                // and resolved to addresses elsewhere in this class.
                return Descriptor.HostUri.Host;
            }
        }

        public IHyperVClusterAgent ClusterAgent
        {
            get
            {
                // Returns null for standalone servers without looking up the provider.
                if (!this.IsCluster)
                {
                    return null;
                }

                // On a failed lookup TryGetValue leaves the cache null, so the next call tries the
                // provider again.
                if (_clusterAgent == null &&
                    !this.AgentsProvider.HyperVClusterAgents.TryGetValue(this.ParentClusterId, out _clusterAgent))
                {
                    return null;
                }

                return _clusterAgent;
            }

            set
            {
                _clusterAgent = value;
                // Reads value.Id, so the value must not be null; the new parent ID is saved to
                // settings with a change event.
                _parentClusterAgentId = value.Id;
                Configuration.ProtectionSettings.Change(settings => { settings.ParentClusterAgentId = _parentClusterAgentId; }, triggerChangedEvent: true);
            }
        }

        public StringCollection RelatedRemoteServers
        {
            get
            {
                // Collects the related servers from each virtual machine's cached metadata, then
                // passes them through NetworkHelper.UnifyAddresses before wrapping them.
                var allHostNames = VirtualMachineAgents.SelectMany(vm => vm.GetCachedMetadata().RelatedRemoteServers);
                return new StringCollection(NetworkHelper.UnifyAddresses(allHostNames.ToList()).ToList());
            }
        }

        protected override bool IsPossibleConvertToClusterOrAgent
        {
            get
            {
                // A Hyper-V server agent can never be converted to a cluster or another agent
                // type.
                return false;
            }
        }

        /// <summary>
        /// Repair HyperV server agent
        /// </summary>
        /// <param name="agentDescriptor">descriptor of agent with new uri and credentials</param>
        public override void Repair(AgentDescriptor agentDescriptor)
        {
            // Pairs the core with the host at the new URI, installs the certificate the host
            // returns, saves the new credentials, URI and thumbprint, and swaps in a client built
            // from the descriptor and the core certificate. Any failure is wrapped in an
            // InvalidOperationException with a localized pairing error.
            try
            {
                var clientCertificate = this.CertificateService.GetClientCertificate();

                // This client is built only from the new URI and credentials and is used for the
                // pairing call; the lasting client is created after pairing, together with the
                // client certificate.
                var agentClient = this.AgentClientFactory.Create(agentDescriptor.HostUri, agentDescriptor.Credentials);
                var pairingRequest = new AgentPairingSettings
                {
                    AgentId = this.Id,
                    CoreName = Environment.MachineName,
                    CoreId = this.MetadataCacheService.GetCoreMetadata().CoreId,
                    CoreClientCertificateThumbprint = this.CertificateService.GetClientCertificateThumbprint(),
                    SerializedClientCertificate = this.CertificateService.SerializeCertificate(clientCertificate)
                };

                this.AgentClientSend(() =>
                {
                    var pairingResult = agentClient.Pair(pairingRequest, CancellationToken.None);
                    var serverCertificate =
                        this.CertificateService.DeserializeCertificate(pairingResult.SerializedClientCertificate);
                    this.CertificateService.AddClientCertificateToServer(serverCertificate);
                    // Settings are saved only after Pair returns, so a failed pairing leaves the
                    // stored credentials and URI unchanged.
                    Configuration.ProtectionSettings.Change(settings =>
                    {
                        settings.Credentials = agentDescriptor.Credentials;
                        settings.MetadataCredentials.DefaultCredentials = agentDescriptor.MetadataCredentials.DefaultCredentials;
                        settings.HostUri = agentDescriptor.HostUri;
                        settings.ServerCertificateThumbprint = pairingResult.ServerCertificateThumbprint;
                    }, triggerChangedEvent: true);
                    SetAgentClient(this.AgentClientFactory.Create(agentDescriptor, clientCertificate));
                    // After a repair the agent is left in the Disabled status.
                    SetAgentStatus(AgentStatus.Disabled, true);
                    return Status;
                });
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(SafeFormatter.Format(Replay.Core.Implementation.Agents.AgentsLocalization.Culture, Replay.Core.Implementation.Agents.AgentsLocalization.AgentPairingError, Descriptor.HostUri), e);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (this == obj)
            {
                return true;
            }

            // An exact type match is required, so an instance of a derived type never equals a
            // HyperVServerAgent even with the same Id.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((HyperVServerAgent)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the Id alone, which matches the Id-based Equals.
            return this.Id.GetHashCode();
        }

        public override void Initialize()
        {
            base.Initialize();
            // The parent ID must be restored after base initialization because it is read from the
            // Configuration settings.
            _parentClusterAgentId = this.Configuration.ProtectionSettings.Get().ParentClusterAgentId;
        }

        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            _logger.Info("Getting Hyper V metadata for '{0}'", this.DisplayName);
            // Null metadata is returned as is, without starting auto-protection or touching owners
            // or pairings.
            var metadata = base.GetMetadata(cancellationToken);
            if (metadata == null)
                return null;
            cancellationToken.ThrowIfCancellationRequested();
            // Auto-protection runs in the background on this metadata and is not awaited; the
            // owner and pairing updates that follow run synchronously.
            this.StartAutoProtectVirtualMachines(metadata);
            this.UpdateOwners(metadata, cancellationToken);
            this.UpdatePairedSettings(metadata);
            return metadata;
        }

        public IHyperVVirtualMachineAgent GetVirtualMachineAgent(Guid machineId)
        {
            // SingleOrDefault throws if two child agents share the same Id.
            var virtualMachineAgent = this.VirtualMachineAgents.SingleOrDefault(vm => vm.Id == machineId);
            return virtualMachineAgent;
        }

        public AgentMetadata GetClusterMetadata(CancellationToken cancellationToken)
        {
            var hyperVServerAgentClient = this.GetAgentClient();
            var credentials = this.ReadMetadataCredentials();
            // Passes the stored metadata credentials to the server client; the same pattern is
            // used for the cluster summary below.
            var agentMetadata = hyperVServerAgentClient.GetClusterMetadata(credentials,cancellationToken);
            return agentMetadata;
        }

        public AgentSummaryMetadata GetClusterSummaryMetadata(CancellationToken cancellationToken)
        {
            var hyperVServerAgentClient = this.GetAgentClient();
            var credentials = this.ReadMetadataCredentials();
            var agentSummaryMetadata = hyperVServerAgentClient.GetClusterSummaryMetadata(credentials, cancellationToken);
            return agentSummaryMetadata;
        }

        public override AgentInfoSummary GetInfoSummary()
        {
            var summary = base.GetInfoSummary();
            foreach (var virtualMachineAgent in this.VirtualMachineAgents)
            {
                // Each child virtual machine's own summary is nested into this server's summary.
                summary.VirtualMachinesInfo.Add(virtualMachineAgent.GetInfoSummary());
            }

            return summary;
        }

        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            _logger.Debug("Removing Hyper V server agent {0}", this.Id);

            // Child agents are deleted in parallel. A failure is logged and rethrown, so
            // Parallel.ForEach raises an AggregateException and base.Delete for the server is
            // never reached, while iterations already running may still finish.
            Parallel.ForEach(this.VirtualMachineAgents, virtualMachineAgent =>
            {
                try
                {
                    virtualMachineAgent.Delete(deleteRecoveryPoints, keepTrackingChanges);
                    _logger.Debug("Hyper V virtual machine agent '{0}' removed from Hyper V server agent {1}", virtualMachineAgent.Id, this.Id);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Unable delete Hyper V virtual machine agent {0} with id {1}", virtualMachineAgent.DisplayName, virtualMachineAgent.Id);
                    throw;
                }
            });

            base.Delete(deleteRecoveryPoints, keepTrackingChanges);
           
            _logger.Info("Hyper V server agent {0} was deleted successfully", this.Id);
        }

        public override void DisableAllVolumesLogging(CancellationToken cancellationToken)
        {
            // no-op for hyper-v server machine
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (IsCluster)
            {
                stringBuilder.Append("Clustered ");
            }

            // A clustered server named Node1 yields "Clustered HyperV-Server: 'Node1' id '<Id>'."
            // followed by a newline.
            stringBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "HyperV-Server: '{0}' id '{1}'{2}.", this.DisplayName, this.Id, Environment.NewLine);
            return stringBuilder.ToString();
        }

        public void SyncVirtualMachineProtectionSettings(CancellationToken cancellationToken, HyperVVirtualMachineSummaryCollection virtualMachines)
        {
            // Only clustered servers push virtual machine protection settings.
            if (!this.IsCluster)
            {
                return;
            }

            // Entries without a virtual machine ID are dropped; each remaining entry maps the
            // virtual machine ID to its agent ID.
            var protectedVms = virtualMachines.Where(x => x.VirtualMachineId != Guid.Empty)
                .Select(x => new VirtualMachineProtectionSettings { VirtualMachineId = x.VirtualMachineId, AgentId = x.Id });
            var settings = new VirtualMachineProtectionSettingsCollection();
            settings.AddRange(protectedVms);

            _logger.Debug("Synchronizing Hyper-V Virtual Machine Protection Settings for '{0}'", this.DisplayName);
            GetHyperVServerAgentClient().SetVirtualMachineProtectionSettings(settings, cancellationToken);
        }

        public void UpdateOwners(CancellationToken cancellationToken)
        {
            // Uses the base metadata fetch, so unlike the GetMetadata override this does not start
            // auto-protection or prune pairings; null metadata is tolerated by the private
            // overload.
            var metadata = base.GetMetadata(cancellationToken);
            UpdateOwners(metadata, cancellationToken);
        }

        public void UpdateVirtualMachineOwner(Guid virtualMachineId, string newOwnerNodeName, CancellationToken cancellationToken)
        {
            // Assumes this agent is clustered, since ClusterAgent is dereferenced directly.
            var virtualMachine = (IHyperVVirtualMachineAgent)this.ClusterAgent.GetVirtualMachineAgent(virtualMachineId);
            
            var previousOwner = virtualMachine?.GetParentHyperVServerAgent();
            // Does nothing when the machine is unknown, has no parent, or its parent's host name
            // already equals the new owner; that comparison is case-sensitive.
            if (previousOwner == null || previousOwner.HostName == newOwnerNodeName)
            {
                return;
            }

            IHyperVServerAgent newOwner;

            // Does nothing if the cluster has no server agent with the new owner's name.
            if (!ClusterAgent.TryGetHyperVServerAgentByName(newOwnerNodeName, out newOwner))
            {
                return;
            }

            // Unlike Repair, this request carries no certificate fields. Its AgentId is the
            // virtual machine's ID.
            var pairingRequest = new AgentPairingSettings
            {
                AgentId = virtualMachine.Id,
                CoreName = Environment.MachineName,
                CoreId = this.MetadataCacheService.GetCoreMetadata().CoreId
            };

            // The machine is re-parented to the new node before its client is asked to pair with
            // the core.
            virtualMachine.SetParentHyperVServerAgent(newOwner);

            virtualMachine.GetAgentClient().Pair(pairingRequest, cancellationToken);
        }

        public IEnumerable<IProtectedAgent> FindAgentsForAssociation()
        {
            var associatedAgents = new List<IProtectedAgent>();
            // Falls back to a full GetMetadata call when nothing is cached, which also triggers
            // auto-protection, owner updates and pairing cleanup.
            var nodeMetadata = GetCachedMetadata(false) ?? GetMetadata(CancellationToken.None);
            var virtualMachines = nodeMetadata.HyperVServerMetadata.VirtualMachines;

            foreach (var virtualMachine in virtualMachines)
            {
                // Each reported virtual machine is matched by host name to an existing protected
                // agent that is a virtual Windows machine; machines without a match are skipped.
                var associatedAgent = this.AgentsProvider.ProtectedAgents.FindByHostName(virtualMachine.HostName, AgentsForAssociationPredicate);
                if (associatedAgent != null)
                {
                    associatedAgents.Add(associatedAgent);
                }
            }

            return associatedAgents;
        }

        protected override void ExecuteDeleteAgentJob(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            // Deletion is deferred to a background job that carries the server URI and parent
            // cluster ID along with the agent ID.
            var jobRequest = new DeleteHyperVServerJobRequest
            {
                AgentIds = new AgentIdsCollection { this.Id },
                ServerUri = Descriptor.HostUri,
                ParentClusterAgentId = _parentClusterAgentId,
                DeleteRecoveryPoints = deleteRecoveryPoints,
                KeepTrackingChanges = keepTrackingChanges,
            };
            BackgroundJobService.PushJobToStart(jobRequest);
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "No")]
        protected bool Equals(HyperVServerAgent other)
        {
            // Callers must pass a non-null agent; the public Equals checks for null before calling
            // this.
            return this.Id == other.Id;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void UpdateOwners(AgentMetadata metadata, CancellationToken cancellationToken)
        {
            if (metadata == null || metadata.HyperVServerMetadata == null)
            {
                return;
            }

            var node = metadata.HyperVServerMetadata;
            foreach (var virtualMachine in node.VirtualMachines)
            {
                // Only clustered virtual machine resources are considered, and only when this
                // server itself is clustered; each one is passed its reported owner node.
                if (virtualMachine != null && virtualMachine.ResourceType == VirtualMachineResourceType.ClusteredHyperVVirtualMachine && this.IsCluster)
                {
                    this.UpdateVirtualMachineOwner(virtualMachine.Id, virtualMachine.OwnerNode, cancellationToken);
                }
            }
        }

        private void UpdatePairedSettings(AgentMetadata metadata)
        {
            // The lock is static, so pairing cleanup is serialized across all Hyper-V server
            // agents, not only this instance.
            lock (_updatePairedSettingsLock)
            {
                var pairedVirtualMachinesToRemove = new List<Guid>();
                var pairedAgentsIds = GetHyperVServerAgentClient().GetPairedAgentIds().ToList();
                // Expects metadata and its HyperVServerMetadata to be non-null; GetMetadata only
                // calls this after its null check.
                var virtualMachines = metadata.HyperVServerMetadata.VirtualMachines.ToList();
                ICollection<string> hostAddresses = NetworkHelper.GetMachineAddresses(HostName);

                foreach (var pairedAgentId in pairedAgentsIds)
                {
                    var notOwnerVirtualMachine = virtualMachines.FirstOrDefault(vm => vm.Id == pairedAgentId && hostAddresses.All(address => !string.Equals(address, vm.OwnerNode, StringComparison.OrdinalIgnoreCase)));
                    if (notOwnerVirtualMachine != null)
                    {
                        pairedVirtualMachinesToRemove.Add(pairedAgentId);
                    }
                }

                // Called even when the list is empty.
                GetHyperVServerAgentClient().RemovePairedAgentsSettings(pairedVirtualMachinesToRemove);
            }
        }

        private IHyperVServerAgentClient GetHyperVServerAgentClient()
        {
            // The cast throws if the current client does not implement IHyperVServerAgentClient.
            return (IHyperVServerAgentClient)GetAgentClient();
        }

        private bool AgentsForAssociationPredicate(IAgent agent)
        {
            return agent.AgentType == AgentType.Windows && agent.IsVirtual;
        }

        private void StartAutoProtectVirtualMachines(AgentMetadata metadata)
        {
            // If auto-protection task is already running skip given attempt to start another one.
            if (_virtualMachinesAutoprotectionTask == null || _virtualMachinesAutoprotectionTask.IsCompleted)
            {
                lock (_virtualMachinesAutoprotectionTaskGate)
                {
                    // Double check pattern
                    if (_virtualMachinesAutoprotectionTask == null || _virtualMachinesAutoprotectionTask.IsCompleted)
                    {
                        // The metadata of a skipped attempt is discarded; the next GetMetadata
                        // call tries again with fresh metadata.
                        _virtualMachinesAutoprotectionTask =
                            Task.Factory.StartNew(() => AutoProtectVirtualMachines(metadata)).IgnoreExceptions();
                        return;
                    }
                }
            }

            _logger.Debug(
                "Unable to start auto-protection for the agent '{0}' because another auto-protection task is already running",
                DisplayName);
        }

        private void AutoProtectVirtualMachines(AgentMetadata metadata)
        {
            // Checks run in order: metadata present, repository assigned, auto-protection enabled,
            // candidates found. Each failed check logs and returns without side effects.
            if (metadata == null)
            {
                _logger.Debug("Metadata is not available for Hyper-V server '{0}'. Attempt to auto-protect VMs will be next time", DisplayName);
                return;
            }

            _logger.Debug("Starting auto-protect virtual machines for {0} with id {1}", metadata.HyperVServerMetadata.DisplayName, metadata.AgentId);

            // For clustered nodes this reads the cluster's settings.
            var autoProtectionConfig = HyperVProtectionSettings.Get();

            if (Repository == null)
            {
                _logger.Debug("Repository is not ready for auto-protection for {0} with id {1}", metadata.HyperVServerMetadata.DisplayName, metadata.AgentId);
                return;
            }

            if (!autoProtectionConfig.IsAutoProtectEnabled)
            {
                _logger.Debug("Auto-protection for {0} with id {1} is not enabled", metadata.HyperVServerMetadata.DisplayName, metadata.AgentId);
                return;
            }

            var newMachines = FindVirtualMachinesToProtect(metadata.HyperVServerMetadata.VirtualMachines, autoProtectionConfig).ToList();
            if (!newMachines.Any())
            {
                _logger.Debug("Virtual machines for auto-protection were not found for {0} with id {1}", metadata.HyperVServerMetadata.DisplayName, metadata.AgentId);
                return;
            }

            _logger.Debug("Found {0} virtual machine(s) to auto-protect. Creating protect job for {1} with id {2}", newMachines.Count, metadata.HostName, metadata.AgentId);
            var jobRequest = CreateAddHyperVSeverVmAgentsJobRequest(newMachines, autoProtectionConfig);

            // Iterates over a copy so entries can be removed from the request's collection inside
            // the loop. Only clients of the Hyper-V virtual machine client type that report not
            // ready are removed; clients of any other type are kept.
            foreach (var vmToProtect in jobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.ToList())
            {
                var client = this.AgentClientFactory.Create(vmToProtect.Descriptor) as IHyperVVirtualMachineAgentClient;
                if (client != null && !client.IsReadyToProtect())
                {
                    jobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.Remove(vmToProtect);
                }
            }

            if (!jobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.Any())
            {
                return;
            }

            // Marking the queued machines as ignored before pushing the job keeps
            // FindVirtualMachinesToProtect from selecting them again on later metadata calls.
            // Machines dropped as not ready are not marked, so they are retried.
            HyperVProtectionSettings.Change(s => s.IgnoredVirtualMachines.AddRange(jobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.Select(vm => vm.Descriptor.Id)), triggerChangedEvent: true);
            BackgroundJobService.PushJobToStart(jobRequest);
        }

        private IEnumerable<HyperVVirtualMachineSummary> FindVirtualMachinesToProtect(HyperVVirtualMachineSummaryCollection virtualMachines, AgentHyperVServerProtectionSettings autoProtectionConfig)
        {
            // A clustered machine is a candidate only if its owner node matches one of this host's
            // addresses, compared case-insensitively.
            ICollection<string> hostAddresses = NetworkHelper.GetMachineAddresses(HostName);
            var nodesToProtect = virtualMachines
                .Select(vm => vm.OwnerNode)
                .Distinct()
                .Where(ownerNode => hostAddresses.Any(address => string.Equals(address, ownerNode, StringComparison.OrdinalIgnoreCase))).ToList();

            // Standalone Hyper-V virtual machines are candidates regardless of owner node. A
            // clustered machine owned by node2 is excluded when this host is node1.
            var newMachines = virtualMachines
                .Where(vm => vm.ResourceType == VirtualMachineResourceType.HyperVVirtualMachine || nodesToProtect.Contains(vm.OwnerNode, StringComparer.OrdinalIgnoreCase)).ToList();

            var activeExports = BackgroundJobsProvider.GetActiveJobs<ExportJob>();

            var existingAgentIds = this.VirtualMachineAgents.Select(x => x.Id).ToList();
            var existingVirtualMachineIds = this.VirtualMachineAgents.Select(x => x.VirtualMachineId).ToList();
            // Excludes machines that already have an agent, by agent ID or virtual machine ID,
            // machines listed as ignored, and machines targeted by an active export job. The query
            // is lazy, runs only when the caller enumerates it, and does not preserve order.
            return newMachines.AsParallel()
                .Where(vm =>
                        !(existingAgentIds.Contains(vm.Id) || existingVirtualMachineIds.Contains(vm.VirtualMachineId)) &&
                        !autoProtectionConfig.IgnoredVirtualMachines.Contains(vm.Id) &&
                        !activeExports.Any(exp => IsExportJobForVirtualMachine(vm, exp))
            );
        }

        private AddHyperVServerAgentAutoDeployJobRequest CreateAddHyperVSeverVmAgentsJobRequest(IEnumerable<HyperVVirtualMachineSummary> newMachines, AgentHyperVServerProtectionSettings autoProtectionConfig)
        {
            // A null config yields auto-protection disabled and no pause configuration.
            bool isAutoProtectionEnabled = false;
            ProtectionPauseConfiguration autoProtectionPauseConfiguration = null;

            if (autoProtectionConfig != null)
            {
                isAutoProtectionEnabled = autoProtectionConfig.IsAutoProtectEnabled;
                autoProtectionPauseConfiguration = autoProtectionConfig.AutoProtectedPauseConfiguration;
            }

            var jobRequest = new AddHyperVServerAgentAutoDeployJobRequest
            {
                AddHyperVServerRequest = new AddHyperVServerRequest
                {
                    IsAutoProtected = true,
                    IsAutoDeployEnabled = false,
                    Descriptor = Descriptor,
                    IsAutoProtectionEnabled = isAutoProtectionEnabled,
                    AutoProtectionPauseConfiguration = autoProtectionPauseConfiguration,
                },
                ParallelProtectVirtualMachineJobsCount = HyperVService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount
            };

            foreach (var newVirtualMachine in newMachines)
            {
                // Each new agent reuses the virtual machine summary's Id, both in the job's agent
                // IDs and in its descriptor.
                jobRequest.AgentIds.Add(newVirtualMachine.Id);

                var virtualMachineAgentDescriptor = new AgentDescriptor
                {
                    AgentType = AgentType.HyperVVirtualMachine,
                    MachineFlags = MachineFlags.IsVirtual,
                    DisplayName = newVirtualMachine.Name,
                    HostUri = new Uri(Descriptor.HostUri + newVirtualMachine.Id.ToString()),
                    Id = newVirtualMachine.Id,
                    Credentials = Descriptor.Credentials,
                    MetadataCredentials = Descriptor.MetadataCredentials
                };

                // Defaults come from this server's own protection configuration and are re-read
                // for each machine.
                AgentProtectionConfiguration agentProtectionConfiguration = this.Configuration.OfProtection.Get();
                var protectionGroups = agentProtectionConfiguration.ProtectionGroups;
                var pauseConfiguration = agentProtectionConfiguration.PauseConfiguration;
                if (autoProtectionConfig != null)
                {
                    // A configured auto-protection schedule replaces the server's groups with a
                    // single group that uses only that schedule.
                    if (autoProtectionConfig.AutoProtectedTransferScheduleConfiguration != null)
                    {
                        protectionGroups = new AgentProtectionGroupConfigurationCollection
                        {
                            new AgentProtectionGroupConfiguration
                            {
                                TransferScheduleConfiguration = autoProtectionConfig.AutoProtectedTransferScheduleConfiguration
                            }
                        };
                    }

                    // The auto-protection pause setting overrides the default only when it is set
                    // and is not NoPause.
                    if (autoProtectionConfig.AutoProtectedPauseConfiguration != null && autoProtectionConfig.AutoProtectedPauseConfiguration.PauseType != ProtectionPauseType.NoPause)
                    {
                        pauseConfiguration = autoProtectionConfig.AutoProtectedPauseConfiguration;
                    }
                }
                jobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.Add(new AddAgentRequest
                {
                    Descriptor = virtualMachineAgentDescriptor,
                    FillWithDefaultProtectionConfiguration = !protectionGroups.Any(),
                    AgentProtectionConfiguration = new AgentProtectionConfiguration
                    {
                        StorageConfiguration = new AgentProtectionStorageConfiguration
                        {
                            RepositoryId = Repository.Id,
                            EncryptionKeyId = EncryptionKeyId,
                        },
                        PauseConfiguration = pauseConfiguration,
                        ProtectionGroups = protectionGroups
                    }
                });
            }

            return jobRequest;
        }

        private static bool IsExportJobForVirtualMachine(HyperVVirtualMachineSummary vm, ExportJob exportJob)
        {
            if (exportJob == null || exportJob.Request == null || vm == null)
            {
                return false;
            }

            // Only exports to a Hyper-V virtual machine location can match.
            var location = exportJob.Request.Location as HyperVVirtualMachineLocation;
            if (location == null)
            {
                return false;
            }

            Uri vmUriFullPath;
            // If FullPath is not an absolute URI, only the owner node check is used.
            var uriFullPathIsCreated = Uri.TryCreate(vm.FullPath, UriKind.Absolute, out vmUriFullPath);
            var hostAddresses = NetworkHelper.GetMachineAddresses(location.HyperVServerAddress);
            var isHostAddressOrHostNameEqual = hostAddresses.Any(address => string.Equals(address, vm.OwnerNode, StringComparison.OrdinalIgnoreCase)) ||
                uriFullPathIsCreated && hostAddresses.Any(ha => string.Equals(ha, vmUriFullPath.Host, StringComparison.OrdinalIgnoreCase));

            // The host must match by owner node or by full-path host against the export server's
            // addresses, and the names must also be equal; the name comparison is case-sensitive.
            return isHostAddressOrHostNameEqual && location.Name == vm.Name;
        }

        /// <summary>
        /// Static, so shared by every instance of this class.
        /// </summary>
        private static readonly object _updatePairedSettingsLock = new object();
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
