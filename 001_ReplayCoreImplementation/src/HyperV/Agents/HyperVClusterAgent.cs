/*
 * Represents a Hyper-V failover cluster as an agent with no connection of its own: reachability,
 * metadata and protection calls go to the first reachable Hyper-V server agent whose
 * ParentClusterId equals this agent's Id. Node and virtual machine lists are rebuilt from
 * AgentsProvider on every read. Shared-disk protection follows one pattern: read the configuration
 * with Configuration.OfProtection.Get, pass it to HyperVProtectionHelper with a reachable node and
 * the cluster Descriptor, then store it back with Set. Two lazily created clients share one lock,
 * while metadata and summary fetches each have their own lock. Deletion removes the nodes first,
 * then unprotects shared volumes, then deletes the cluster itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Clusters;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Agents
{
    /// <summary>
    /// A Hyper-V failover cluster. It has no agent of its own: it is reached through its protected
    /// nodes (Hyper-V server agents whose parent cluster id is this agent's id), and it owns the
    /// protection configuration of the cluster's shared virtual disks (shared VHDX).
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
    public class HyperVClusterAgent : BaseHyperVAgent, IHyperVClusterAgent
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Serializes GetMetadata calls through this agent. Summary metadata uses its own lock, so
        /// a slow metadata fetch does not block a summary fetch.
        /// </summary>
        private readonly object _agentMetadataLock = new object();
        private readonly object _agentSummaryMetadataLock = new object();
        /// <summary>
        /// Guards lazy creation of both _clusterAgentClient and _transferAgentClient, so concurrent
        /// callers receive the same instance of each.
        /// </summary>
        private readonly object _agentClientLock = new object();
        /// <summary>
        /// Created on the first GetAgentClient call and reused for the life of this agent.
        /// </summary>
        private HyperVClusterAgentClient _clusterAgentClient;
        private IHyperVClusterTransferAgentClient _transferAgentClient;

        public HyperVClusterAgent(Guid agentId)
            : base(agentId)
        {
        }

        /// <summary>
        /// Must be assigned before any protection, unprotect or virtual machine client call,
        /// because those calls dereference it without a null check.
        /// </summary>
        [ExternalDependency]
        public IHyperVProtectionHelper HyperVProtectionHelper { get; set; }

        public override AgentType AgentType
        {
            get { return AgentType.HyperVCluster; }
        }

        public override MachineFlags MachineFlags
        {
            // Keeps whatever flags the base reports and adds the cluster and file flags.
            get { return base.MachineFlags | MachineFlags.IsHyperVCluster | MachineFlags.IsFile; }
        }

        public override bool IsCluster
        {
            get { return true; }
        }

        /// <summary>
        /// Every Hyper-V server agent of this Core that is a node of this cluster.
        /// </summary>
        public List<IHyperVServerAgent> ProtectedClusterNodes
        {
            get
            {
                // Rebuilt from AgentsProvider on each read, so it reflects node agents added or
                // removed since the last call. Each read returns a new list.
                return AgentsProvider.HyperVServerAgents.Values
                    .Where(node => node.ParentClusterId == Id)
                    .ToList();
            }
        }

        /// <summary>
        /// The protected nodes that can be reached now.
        /// </summary>
        public ICollection<IHyperVServerAgent> ActiveClusterNodes
        {
            // Calls IsReachable on every protected node, so each read can contact every node.
            get { return ProtectedClusterNodes.Where(node => node.IsReachable()).ToList(); }
        }

        /// <summary>
        /// The virtual machine agents of every node of the cluster.
        /// </summary>
        public ICollection<IHyperVVirtualMachineAgent> VirtualMachineAgents
        {
            get
            {
                // Matches virtual machines by their own ParentClusterId, not through the node
                // list, so a machine is included even when its host's agent is not among
                // ProtectedClusterNodes.
                return AgentsProvider.HyperVVirtualMachineAgents.Values
                    .Where(vm => vm.ParentClusterId == Id)
                    .ToList();
            }
        }

        public IConfigurator<AgentHyperVServerProtectionSettings> HyperVProtectionSettings
        {
            get { return Configuration.HyperVServerProtectionSettings; }
        }

        public string HostName
        {
            get { return Descriptor.HostUri.Host; }
        }

        /// <summary>
        /// A cluster agent is its own cluster.
        /// </summary>
        public IHyperVClusterAgent ClusterAgent
        {
            get { return this; }
            // The cluster agent of a cluster is fixed to itself, so assignment always throws.
            set { throw new NotSupportedException(); }
        }

        public StringCollection RelatedRemoteServers
        {
            get { return ClusterRelatedRemoteServers; }
        }

        /// <summary>
        /// Remote (SMB) servers that hold files of the virtual machines of any node.
        /// </summary>
        public StringCollection ClusterRelatedRemoteServers
        {
            get
            {
                // Flattens each node's servers before merging them. For example, node A reports
                // "fs1" and node B reports "fs1" and "fs2": three entries go into
                // NetworkHelper.UnifyAddresses.
                var allHostNames = ProtectedClusterNodes.SelectMany(node => node.RelatedRemoteServers).ToList();
                return new StringCollection(NetworkHelper.UnifyAddresses(allHostNames).ToList());
            }
        }

        /// <summary>
        /// Possible owner hosts of the protected shared virtual disks.
        /// </summary>
        public IEnumerable<string> SharedDisksRelatedRemoteServers
        {
            get
            {
                // Reads only the cached summary and never fetches. It yields an empty list when no
                // summary or shared-disk list is cached.
                var summary = GetCachedSummaryMetadata();
                if (summary == null || summary.HyperVServerMetadata == null || summary.HyperVServerMetadata.SharedVirtualDisks == null)
                {
                    return new List<string>();
                }

                // Only protected disks with a non-null owner list contribute hosts. Unprotected
                // disks are ignored even if they list owners.
                var hosts = summary.HyperVServerMetadata.SharedVirtualDisks
                    .Where(disk => disk.IsProtected && disk.PossibleOwnerHosts != null)
                    .SelectMany(disk => disk.PossibleOwnerHosts)
                    .ToList();
                return NetworkHelper.UnifyAddresses(hosts);
            }
        }

        protected override bool IsPossibleConvertToClusterOrAgent
        {
            // A cluster agent cannot be converted into a cluster or a standalone agent.
            get { return false; }
        }

        public IHyperVServerAgent GetFirstReachableNode()
        {
            // Takes the first node in AgentsProvider order that answers. Returns null when none
            // does.
            return ProtectedClusterNodes.FirstOrDefault(node => node.IsReachable());
        }

        public override IAgentClient GetAgentClient()
        {
            lock (_agentClientLock)
            {
                // Lazy creation happens inside the lock, so two threads cannot each build a
                // client.
                return _clusterAgentClient ?? (_clusterAgentClient = new HyperVClusterAgentClient(this));
            }
        }

        /// <summary>
        /// One transfer client for the cluster: it keeps which node snapshotted each shared volume,
        /// which the readers of the transfer ask for later.
        /// </summary>
        public IHyperVClusterTransferAgentClient TransferAgentClient
        {
            get
            {
                lock (_agentClientLock)
                {
                    // The instance is tied to this cluster and cached, so every transfer of the
                    // cluster sees the same per-volume snapshot bookkeeping.
                    return _transferAgentClient ?? (_transferAgentClient = new Replay.Core.Implementation.HyperV.Transfer.HyperVClusterTransferAgentClient(this));
                }
            }
        }

        public override bool IsReachable()
        {
            // Checks nodes in order and stops at the first reachable one. A cluster with no
            // protected nodes is never reachable.
            return ProtectedClusterNodes.Any(node => node.IsReachable());
        }

        public override void VerifyConnect(CancellationToken cancellationToken)
        {
            // No connection to the cluster itself is attempted, and the token is not used. Only
            // node reachability decides the outcome.
            if (!IsReachable())
            {
                throw new AgentConnectionException(AgentsLocalization.CannotConnectToAgent);
            }
        }

        /// <summary>
        /// The cluster's metadata comes from the first reachable node.
        /// </summary>
        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            // The lock sits inside the AgentClientSend callback, so the node call is serialized.
            return AgentClientSend(() =>
            {
                lock (_agentMetadataLock)
                {
                    var metadata = GetClusterMetadata(cancellationToken);
                    if (metadata != null)
                    {
                        // The id check is skipped when the node returns null, and the null is
                        // passed back to the caller.
                        VerifyAgentId(metadata.AgentId);
                    }

                    return metadata;
                }
            });
        }

        public override AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken)
        {
            return AgentClientSend(() =>
            {
                lock (_agentSummaryMetadataLock)
                {
                    var metadata = GetClusterSummaryMetadata(cancellationToken);
                    if (metadata != null)
                    {
                        VerifyAgentId(metadata.AgentId);
                    }

                    return metadata;
                }
            });
        }

        public AgentMetadata GetClusterMetadata(CancellationToken cancellationToken)
        {
            // Throws AgentConnectionException when no node is reachable instead of returning null.
            return GetReachableNodeOrThrow().GetClusterMetadata(cancellationToken);
        }

        public AgentSummaryMetadata GetClusterSummaryMetadata(CancellationToken cancellationToken)
        {
            return GetReachableNodeOrThrow().GetClusterSummaryMetadata(cancellationToken);
        }

        public override AgentInfoSummary GetInfoSummary()
        {
            // Starts from the base summary and appends each node's own summary to NodesInfo, in
            // ProtectedClusterNodes order.
            var summary = base.GetInfoSummary();
            foreach (var node in ProtectedClusterNodes)
            {
                summary.NodesInfo.Add(node.GetInfoSummary());
            }

            return summary;
        }

        public override void Repair(AgentDescriptor agentDescriptor)
        {
            // Repairing a cluster is refused unconditionally.
            throw new NotSupportedException(ClustersLocalization.RepairNotAllowed);
        }

        /// <summary>
        /// Nodes are removed in parallel; one node's failure is logged and does not stop the others or
        /// the cluster's own deletion.
        /// </summary>
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            _logger.Debug("Removing Hyper-V cluster agent {0}", Id);

            // Node deletions run concurrently. Each one catches its own exception, so a failing
            // node neither stops the others nor surfaces as an aggregate exception from
            // Parallel.ForEach.
            Parallel.ForEach(ProtectedClusterNodes, node =>
            {
                try
                {
                    node.Delete(deleteRecoveryPoints, keepTrackingChanges);
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "Unable delete Hyper-V cluster node {0} with id {1}", node.DisplayName, node.Id);
                }
            });

            // When changes keep being tracked, the shared volumes stay protected on the nodes.
            // Otherwise every volume of every protection group is passed on, and
            // UnprotectSharedVolumes ignores those without VolumeFiles.
            if (!keepTrackingChanges)
            {
                UnprotectSharedVolumes(Configuration.OfProtection.Get().ProtectionGroups.SelectMany(pg => pg.VolumeNames).ToList());
            }

            base.Delete(deleteRecoveryPoints, keepTrackingChanges);
            _logger.Info("Hyper-V cluster agent {0} was deleted successfully", Id);
        }

        public override void DisableAllVolumesLogging(CancellationToken cancellationToken)
        {
            // no-op for a Hyper-V cluster
        }

        public IHyperVVirtualMachineAgent GetVirtualMachineAgent(Guid machineId)
        {
            // SingleOrDefault throws if two cluster virtual machine agents share the id, and
            // returns null if none matches.
            return VirtualMachineAgents.SingleOrDefault(vm => vm.Id == machineId);
        }

        /// <summary>
        /// Name comparison ignores case; a node matches by host name, by display name or by the first
        /// label of its host name.
        /// </summary>
        public bool TryGetHyperVServerAgentByName(string name, out IHyperVServerAgent hyperVServerAgent)
        {
            // For example, the name "node1" matches a node whose host name is
            // "node1.example.local" through the prefix test. It also matches a node whose host or
            // display name is "NODE1", because all comparisons ignore case.
            hyperVServerAgent = ProtectedClusterNodes.FirstOrDefault(node =>
                string.Equals(node.HostName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(node.DisplayName, name, StringComparison.OrdinalIgnoreCase) ||
                (node.HostName != null && node.HostName.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)));
            return hyperVServerAgent != null;
        }

        public void UpdateOwners(CancellationToken cancellationToken)
        {
            // Nodes are updated one after another, so an exception from one node leaves the later
            // nodes untouched.
            foreach (var node in ActiveClusterNodes)
            {
                node.UpdateOwners(cancellationToken);
            }
        }

        public void UpdateVirtualMachineOwner(Guid virtualMachineId, string newOwnerNodeName, CancellationToken cancellationToken)
        {
            var virtualMachine = GetVirtualMachineAgent(virtualMachineId);
            // When the machine or its parent server agent is unknown, the update is skipped
            // silently.
            var owner = virtualMachine?.GetParentHyperVServerAgent();
            owner?.UpdateVirtualMachineOwner(virtualMachineId, newOwnerNodeName, cancellationToken);
        }

        public IEnumerable<IProtectedAgent> FindAgentsForAssociation()
        {
            // Results from all reachable nodes are merged. Distinct relies on the equality that
            // the returned agents provide.
            return ActiveClusterNodes.SelectMany(node => node.FindAgentsForAssociation()).Distinct().ToList();
        }

        public void SyncVirtualMachineProtectionSettings(CancellationToken cancellationToken, HyperVVirtualMachineSummaryCollection virtualMachines)
        {
            // Only nodes of the concrete HyperVServerAgent type are synced. Other
            // IHyperVServerAgent implementations are skipped.
            foreach (var node in ActiveClusterNodes.OfType<HyperVServerAgent>())
            {
                node.SyncVirtualMachineProtectionSettings(cancellationToken, virtualMachines);
            }
        }

        /// <summary>
        /// Nodes of the cluster (as its summary metadata lists them) that have no Hyper-V server agent
        /// here. Matching is by node name against agent display name, upper-cased invariantly.
        /// </summary>
        public ClusterNodeCollection GetClusterNodesRequiredForProtect()
        {
            // Falls back to a live fetch when nothing is cached. That fetch throws when no node is
            // reachable.
            var summary = GetCachedSummaryMetadata() ?? GetSummaryMetadata(CancellationToken.None);
            var result = new ClusterNodeCollection();
            if (summary == null || summary.HyperVServerMetadata == null || summary.HyperVServerMetadata.ClusterNodes == null)
            {
                return result;
            }

            // Names are upper-cased on both sides. For example, agents displayed as "Node1", with
            // summary nodes "NODE1" and "node2", yield only node2. A node whose agent display name
            // differs from its cluster node name counts as unprotected.
            var protectedNodesNames = ProtectedClusterNodes.Select(node => node.DisplayName.ToUpperInvariant()).ToList();
            result.AddRange(summary.HyperVServerMetadata.ClusterNodes.Where(node => !protectedNodesNames.Contains(node.Name.ToUpperInvariant())));
            return result;
        }

        public HyperVVirtualMachineSummary GetHyperVVirtualMachineSummary(Guid virtualMachineId)
        {
            var summary = GetCachedSummaryMetadata() ?? GetSummaryMetadata(CancellationToken.None);
            // Any missing level of the summary ends up as a null machine, which is reported as not
            // found with the requested id.
            var virtualMachine = summary?.HyperVServerMetadata?.VirtualMachines?.FirstOrDefault(vm => vm.Id == virtualMachineId);
            if (virtualMachine == null)
            {
                throw new AgentNotFoundException(virtualMachineId.ToString());
            }

            return virtualMachine;
        }

        /// <summary>
        /// A client for a virtual machine of the cluster, addressed through the cluster's descriptor.
        /// </summary>
        public IHyperVVirtualMachineAgentClient GetHyperVVirtualMachineAgentClient(Guid virtualMachineId)
        {
            var virtualMachine = GetHyperVVirtualMachineSummary(virtualMachineId);
            // The client is addressed through the cluster's descriptor, not through the descriptor
            // of the node that hosts the machine.
            return HyperVProtectionHelper.GetHyperVVirtualMachineAgentClient(virtualMachine, Descriptor);
        }

        /// <summary>
        /// A running virtual machine among the shared disk's owners, or the first owner the cluster knows.
        /// </summary>
        public HyperVVirtualMachineSummary GetSharedVhdxVirtualMachineSummary(IEnumerable<Guid> sharedVhdxOwners)
        {
            var owners = sharedVhdxOwners.ToList();
            var summary = GetCachedSummaryMetadata() ?? GetSummaryMetadata(CancellationToken.None);
            // Kept in the summary's virtual machine order, not the order of sharedVhdxOwners.
            var virtualMachines = summary.HyperVServerMetadata.VirtualMachines.Where(vm => owners.Contains(vm.Id)).ToList();
            // Prefers a powered-on owner. For example, with owners A (off) and B (on), B is
            // chosen. With both off, the one listed first in the summary metadata is chosen.
            var owner = virtualMachines.FirstOrDefault(vm => vm.IsPoweredOn) ?? virtualMachines.FirstOrDefault();
            if (owner == null)
            {
                // The message lists every requested owner id, comma-separated.
                throw new AgentNotFoundException(string.Join(", ", owners));
            }

            return owner;
        }

        /// <summary>
        /// The owners (virtual machine agent ids) of the given protected shared devices.
        /// </summary>
        public IEnumerable<Guid> GetSharedDisksOwners(VolumeNameCollection volumeNames)
        {
            // Volumes with a null owner list are excluded by GetProtectedSharedVolumes. An owner
            // appears once per volume it shares, so duplicates are possible.
            return GetProtectedSharedVolumes(volumeNames).SelectMany(volume => volume.SharedVhdxOwners);
        }

        /// <summary>
        /// One entry per owner of the given devices, with the devices it shares; owners protected on this
        /// Core are marked.
        /// </summary>
        public IEnumerable<HyperVSharedVirtualDiskOwnerInfo> GetSharedDisksOwnerInfos(IEnumerable<VolumeName> devices)
        {
            // Materialized because the requested devices are scanned once per owner. This iterator
            // method reads the configuration only when the caller enumerates the result.
            var requested = devices.ToList();
            var sharedVolumes = GetProtectedSharedVolumes(requested).ToList();
            var owners = sharedVolumes.SelectMany(volume => volume.SharedVhdxOwners).Distinct();
            foreach (var owner in owners)
            {
                // For example, V1 is owned by {A, B} and V2 by {B}. Owner A gets V1, and owner B
                // gets V1 and V2. DeviceAsVolumes returns the caller's own VolumeName objects
                // filtered by these GuidNames.
                var ownerVolumeNames = sharedVolumes.Where(volume => volume.SharedVhdxOwners.Contains(owner)).Select(volume => volume.GuidName).ToList();
                yield return new HyperVSharedVirtualDiskOwnerInfo
                {
                    VirtualMachineAgentId = owner,
                    IsProtected = AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(owner),
                    DeviceAsVolumes = requested.Where(device => ownerVolumeNames.Contains(device.GuidName)).ToList()
                };
            }
        }

        /// <summary>
        /// The volumes (as metadata) that lie on the protected shared virtual disks, taken from the
        /// cached metadata of the cluster and of the disks' owners.
        /// </summary>
        public VolumesCollection GetVolumesFromSharedVhdx()
        {
            // Only configured volumes with at least one shared owner are considered shared.
            var sharedVolumes = Configuration.OfProtection.Get().ProtectionGroups
                .SelectMany(pg => pg.VolumeNames)
                .Where(volume => volume.SharedVhdxOwners != null && volume.SharedVhdxOwners.Any())
                .ToList();

            var metadataVolumes = new List<Volume>();
            // The cluster's cached volumes are added before those of the owners, so when several
            // sources carry the same GuidName, the cluster's copy wins the lookup below.
            var clusterMetadata = GetCachedMetadata(false);
            if (clusterMetadata != null && clusterMetadata.Volumes != null)
            {
                metadataVolumes.AddRange(clusterMetadata.Volumes);
            }

            foreach (var owner in sharedVolumes.SelectMany(volume => volume.SharedVhdxOwners).Distinct())
            {
                IHyperVVirtualMachineAgent ownerAgent;
                // Owners without a virtual machine agent on this Core contribute no metadata.
                // Their volumes are found only if the cluster metadata lists them.
                if (AgentsProvider.HyperVVirtualMachineAgents.TryGetValue(owner, out ownerAgent))
                {
                    var ownerMetadata = ownerAgent.GetCachedMetadata(false);
                    if (ownerMetadata != null && ownerMetadata.Volumes != null)
                    {
                        metadataVolumes.AddRange(ownerMetadata.Volumes);
                    }
                }
            }

            var result = new VolumesCollection();
            foreach (var sharedVolume in sharedVolumes)
            {
                var volume = metadataVolumes.FirstOrDefault(v => v.Name != null && v.Name.GuidName == sharedVolume.GuidName);
                // The same volume can sit in several protection groups. The check keeps one entry
                // per GuidName, and volumes with no metadata are left out.
                if (volume != null && !result.Any(v => v.Name.GuidName == sharedVolume.GuidName))
                {
                    result.Add(volume);
                }
            }

            return result;
        }

        public void ProtectVirtualMachineVolumes(VolumeNameCollection volumeNames, IEnumerable<Guid> sharedVhdxOwners)
        {
            AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
            // Only the first shared owner is passed on, and First throws when the owner list is
            // empty. Set stores whatever the helper changed in the configuration object.
            HyperVProtectionHelper.ProtectVolumes(volumeNames, GetReachableNodeOrThrow(), configuration, sharedVhdxOwners.First(), VirtualMachineResourceType.ClusteredHyperVVirtualMachine, Descriptor);
            Configuration.OfProtection.Set(configuration);
        }

        public PauseResumeProtectionResult PauseProtection(VolumeNameCollection volumeNames)
        {
            AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
            // Same read–modify–store pattern as ProtectVirtualMachineVolumes. The configuration is
            // stored even when nothing was paused.
            var result = HyperVProtectionHelper.PauseProtection(volumeNames, configuration, VirtualMachineResourceType.ClusteredHyperVVirtualMachine, GetReachableNodeOrThrow(), Descriptor);
            Configuration.OfProtection.Set(configuration);
            return result;
        }

        public void ResumeProtection(VolumeNameCollection volumeNames)
        {
            AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
            HyperVProtectionHelper.ResumeProtection(volumeNames, configuration, VirtualMachineResourceType.ClusteredHyperVVirtualMachine, GetReachableNodeOrThrow(), Descriptor);
            Configuration.OfProtection.Set(configuration);
        }

        public void UpdateProtectedFiles(Guid snapshotSetId, VolumeNameCollection volumeNames, AgentDescriptor agentDescriptor)
        {
            AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
            // Uses cached metadata only. Without cached volumes, the method logs a warning and
            // returns before touching the configuration.
            AgentMetadata metadata = GetCachedMetadata();
            if (metadata == null || metadata.Volumes == null)
            {
                _logger.Warn("Unable to update protected files for the '{0}' because volume metadata is not available.", DisplayName);
                return;
            }

            var names = volumeNames.Select(v => v.GuidName).ToList();
            // Picks the configured volumes whose GuidName was requested. Requested names that are
            // not configured are ignored.
            var agentVolumes = new AgentVolumeCollection(configuration.ProtectionGroups.SelectMany(pg => pg.VolumeNames).Where(v => names.Contains(v.GuidName)));
            // The single snapshot set id is wrapped in an array for the helper.
            HyperVProtectionHelper.UpdateProtectedFiles(new[] { snapshotSetId }, agentVolumes, GetReachableNodeOrThrow(), VirtualMachineResourceType.ClusteredHyperVVirtualMachine, metadata, agentDescriptor);
            Configuration.OfProtection.Set(configuration);
        }

        /// <summary>
        /// Drops the volumes that lie on the given shared virtual disk from every protection group;
        /// unless changes are kept tracking, the nodes stop protecting their files.
        /// </summary>
        public void RemoveSharedDiskFromProtectionConfiguration(string virtualDiskPath, bool keepTrackingChanges)
        {
            var removed = new List<AgentVolume>();
            // The removed volumes are collected by the callback into a local list, which is used
            // after the configuration change completes.
            Configuration.OfProtection.Change(configuration =>
            {
                foreach (var group in configuration.ProtectionGroups)
                {
                    // Paths are compared case-insensitively. Volumes with null VolumeFiles are
                    // never removed here.
                    var onDisk = group.VolumeNames.Where(volume => volume.VolumeFiles != null &&
                        volume.VolumeFiles.Any(file => string.Equals(file.VirtualDiskPath, virtualDiskPath, StringComparison.OrdinalIgnoreCase))).ToList();
                    // The matches are copied to a list first, so removing them does not alter the
                    // collection while it is being enumerated.
                    onDisk.ForEach(volume => group.VolumeNames.Remove(volume));
                    removed.AddRange(onDisk);
                }
            }, true);

            _logger.Info("Shared virtual disk '{0}' removed from protection of Hyper-V cluster '{1}' ({2} volume(s))", virtualDiskPath, DisplayName, removed.Count);

            // Unprotecting runs only after the configuration change, and only for the volumes
            // actually removed.
            if (!keepTrackingChanges)
            {
                UnprotectSharedVolumes(removed);
            }
        }

        public override string ToString()
        {
            // The text ends with a line break.
            return string.Format(CultureInfo.InvariantCulture, "HyperV-Cluster: '{0}' id '{1}'{2}.", DisplayName, Id, Environment.NewLine);
        }

        protected override AgentLicenseStates GetLicenseStates()
        {
            // A fixed state, whatever the state of the nodes.
            return AgentLicenseStates.CommunicationsReady;
        }

        /// <summary>
        /// Left empty, so version changes reported in metadata trigger nothing for the cluster.
        /// </summary>
        protected override void OnAgentVersionChanged(AgentMetadata agentMetadata)
        {
        }

        private IEnumerable<AgentVolume> GetProtectedSharedVolumes(IEnumerable<VolumeName> volumeNames)
        {
            // Volumes match by GuidName. The returned query is deferred, so the configuration is
            // re-read each time it is enumerated.
            var names = volumeNames.Select(v => v.GuidName).ToList();
            return Configuration.OfProtection.Get().ProtectionGroups
                .SelectMany(pg => pg.VolumeNames)
                .Where(volume => names.Contains(volume.GuidName) && volume.SharedVhdxOwners != null);
        }

        private IHyperVServerAgent GetReachableNodeOrThrow()
        {
            var node = GetFirstReachableNode();
            if (node == null)
            {
                throw new AgentConnectionException(AgentsLocalization.CannotConnectToAgent);
            }

            return node;
        }

        private void UnprotectSharedVolumes(IList<AgentVolume> volumes)
        {
            // Nothing is sent when no volume carries file information.
            if (!volumes.Any(volume => volume.VolumeFiles != null))
            {
                return;
            }

            // Groups by the first shared owner, falling back to the cluster's own Id. For example,
            // V1 with owners {A, B}, V2 with owners {A} and V3 with no owners form group A with V1
            // and V2, and group Id with V3.
            foreach (var ownerGroup in volumes.Where(volume => volume.VolumeFiles != null)
                         .GroupBy(volume => volume.SharedVhdxOwners != null && volume.SharedVhdxOwners.Any() ? volume.SharedVhdxOwners.First() : Id))
            {
                var request = HyperVProtectionHelper.CreateVolumesUnprotectRequest(ownerGroup, ownerGroup.Key);
                foreach (var node in ProtectedClusterNodes)
                {
                    // The request goes to every protected node, reachable or not, once per owner
                    // group.
                    HyperVProtectionHelper.TryUnprotectVirtualMachineVolumes(node, request);
                }
            }
        }
    }
}
