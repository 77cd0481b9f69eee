/*
 * Protects a failover cluster as one cluster agent plus one agent per node, and converts machines
 * between standalone protected agents and cluster nodes. Adding a cluster first runs
 * CheckProtectedCluster, which may rename nodes and assign the cluster id. It then creates the
 * cluster agent and creates the node agents in parallel. Failures of single nodes are tolerated,
 * but the cluster is deleted if no node succeeds. Only then are all agents registered together.
 * Both conversions cancel the agent's jobs, rewrite its protection settings, remove it, rebuild it
 * through the agent factory under the same id, re-register it and refresh the cluster's metadata
 * cache, reporting the result as an event.
 */
namespace Replay.Core.Implementation.Clusters
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions;
    using Replay.Core.Contracts.Events.EventDefinitions.Clusters;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.Status;
    using Replay.Core.Implementation.Agents;
    using Replay.Core.Implementation.Diagnostics;
    using Replay.ServiceHost.Implementation.Services;
    using Replay.Localization.Base.Contracts;

    /// <inheritdoc/>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "A lot of dependencies")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "This service doesn't need custom disposer now. Maybe, later")]
    public class ClusterAgentsService : BaseService, IClusterAgentsService
    {
        /// <summary>
        /// Static logger shared by every instance of the service.
        /// </summary>
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IAgentFactory _agentFactory;
        private readonly IAgentJobsCanceler _agentJobsCanceler;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// Central hub used for almost everything here: agent creation, registration and removal,
        /// metadata queries, connection checks, validation, and lookups through AgentsProvider.
        /// </summary>
        private readonly IAgentsServiceImplementation _agentsServiceImplementation;
        private readonly IWhiteLabelingService _whiteLabelingService;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterAgentsService"/> class.
        /// </summary>
        /// <param name="agentsServiceImplementation">The agents service implementation.</param>
        /// <param name="agentJobsCanceler">The class which cancel jobs.</param>
        /// <param name="agentFactory">The agent factory.</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        /// <param name="eventGenerator">The event generator.</param>
        public ClusterAgentsService(
            IAgentsServiceImplementation agentsServiceImplementation,
            IAgentJobsCanceler agentJobsCanceler,
            IAgentFactory agentFactory,
            IWhiteLabelingService whiteLabelingService,
            IEventGenerator eventGenerator)
        {
            this._agentsServiceImplementation = agentsServiceImplementation;
            this._agentFactory = agentFactory;
            this._whiteLabelingService = whiteLabelingService;
            this._eventGenerator = eventGenerator;
            this._agentJobsCanceler = agentJobsCanceler;
        }

        /// <inheritdoc/>
        public ClusterPairingCheckResult ValidateClusterProtectionAbility(AgentDescriptor agentDescriptor, CancellationToken cancellationToken)
        {
            // Pure delegation; this service reads and changes none of its own state here.
            return this._agentsServiceImplementation.AgentsValidationHelper.ValidateClusterProtectionAbility(agentDescriptor, cancellationToken);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is correct")]
        public IClusterAgent AddClusterAgent(AddClusterRequest request, CancellationToken cancellationToken)
        {
            // Validation runs before anything is created and may change the request itself:
            // clashing node names get a cluster suffix and an empty descriptor id is filled in. It
            // throws without generating any event, so rejected requests produce no
            // ProtectClusterFailed event.
            this.CheckProtectedCluster(request, cancellationToken);
            IClusterAgent clusterAgent;
            try
            {
                // The AddClusterRequest is passed on as an AddAgentRequest; CreateClusterAgent
                // also overwrites the descriptor's AgentType with ClusterQuorum.
                clusterAgent = this.CreateClusterAgent(request);
            }
            catch (Exception ex)
            {
                // A failure creating the cluster agent itself is reported as a cluster failure
                // with error details and rethrown unchanged, so no node creation is attempted.
                this.NotifyProtectClusterFailed(request.Descriptor.DisplayName, ex);
                throw;
            }

            // ConcurrentBag because the parallel loop body adds from several threads at once; the
            // order of nodes in the bag need not match the request.
            var nodes = new ConcurrentBag<IClusterNodeAgent>();

            // Nodes are created concurrently, and each CreateClusterNodeAgent call runs
            // clusterAgent.AddNode, so AddNode is invoked from several threads. Every exception is
            // caught per node so that one failing node does not stop the others.
            Parallel.ForEach(
                request.ClusterNodesToProtect,
                nodeDescription =>
                            {
                                try
                                {
                                    var node = this.CreateClusterNodeAgent(
                                        clusterAgent,
                                        nodeDescription.Descriptor,
                                        nodeDescription.AgentProtectionConfiguration,
                                        nodeDescription.FillWithDefaultProtectionConfiguration,
                                        nodeDescription.IsTransferEncrypted);
                                    nodes.Add(node);
                                }
                                catch (Exception ex)
                                {
                                    // The failed node is logged and reported as a node failure
                                    // event; the loop goes on with the remaining nodes and the
                                    // node is simply absent from the bag.
                                    _logger.WarnException(ex, "Unable protect cluster node '{0}'", nodeDescription.Descriptor.DisplayName);
                                    this.NotifyProtectClusterNodeFailed(nodeDescription.Descriptor.DisplayName, request.Descriptor.DisplayName, ex);
                                }
                            });

            // Every node failed: the failure event carries no exception, the already created
            // cluster agent is deleted so nothing half-built remains, and the caller gets an
            // InvalidOperationException.
            if (nodes.Count == 0)
            {
                this.NotifyProtectClusterFailed(request.Descriptor.DisplayName, null);
                // The name is read before Delete so that the exception message does not depend on
                // the deleted agent.
                var clusterName = clusterAgent.ClusterName;
                clusterAgent.Delete(true, false);
                throw new InvalidOperationException(
                    SafeFormatter.Format(ClustersLocalization.Culture, ClustersLocalization.FailedToAddCluterAgent, clusterName));
            }

            // The collection initializer appends the cluster agent after the nodes. Registration
            // happens in one AddAgents call and only once at least one node exists, so a cluster
            // whose nodes all failed is never registered.
            ICollection<IAgent> allAgents = new List<IAgent>(nodes) { clusterAgent };

            this._agentsServiceImplementation.AddAgents(allAgents);
            // The failed count is derived rather than counted. Example: 5 nodes requested and 3
            // created gives a completed event with 3 added and 5 - 3 = 2 failed.
            this.NotifyProtectClusterCompleted(clusterAgent.DisplayName, nodes.Count, request.ClusterNodesToProtect.Count - nodes.Count);
            return clusterAgent;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is correct")]
        public IClusterNodeAgent AddClusterNodeAgent(
            IClusterAgent clusterAgent,
            AgentDescriptor agentDescriptor,
            AgentProtectionConfiguration protectionConfig,
            bool isTransferEncrypted)
        {
            // Preconditions: the cluster must already have at least one node agent, and its cached
            // metadata must be available; otherwise the node's cluster membership cannot be
            // checked.
            if (!clusterAgent.ClusterNodeAgents.Any())
            {
                throw new InvalidOperationException(ClustersLocalization.CannotAddNodeToClusterWithoutNodes);
            }

            var metaData = clusterAgent.GetCachedMetadata(false);
            if (metaData == null)
            {
                throw new InvalidOperationException(ClustersLocalization.CannotAddNodeToClusterWithoutAnyOnlineNodes);
            }

            // The new machine's own summary metadata is queried, without cancellation, to learn
            // which cluster it reports belonging to.
            var nodeMetadata = this._agentsServiceImplementation.GetAgentSummaryMetadata(
                agentDescriptor,
                CancellationToken.None);
            // The node must report a cluster whose name matches the cluster's cached name exactly;
            // string != is ordinal and case-sensitive, so a node reporting "sqlcl" is rejected for
            // a cluster cached as "SQLCL".
            if (nodeMetadata == null
                || nodeMetadata.ClusterMetadata == null
                || !nodeMetadata.ClusterMetadata.HasCluster
                || nodeMetadata.ClusterMetadata.ClusterInfo.Name != metaData.ClusterMetadata.ClusterInfo.Name)
            {
                throw new ClusterNotFoundException(
                    SafeFormatter.Format(
                        CultureInfo.CurrentCulture,
                        ClustersLocalization.NodeNotOwnedByCluster,
                        agentDescriptor.DisplayName,
                        metaData.ClusterMetadata.ClusterInfo.Name));
            }

            // Passing false for addDefaultProtectionGroup means the node gets only the supplied
            // configuration and no defaults. The node is attached to the cluster inside the helper
            // before it is registered.
            var clusterNodeAgent = this.CreateClusterNodeAgent(
                clusterAgent,
                agentDescriptor,
                protectionConfig,
                false,
                isTransferEncrypted);
            // Unlike AddClusterAgent, a single node is registered on its own and no completion
            // event is generated.
            this._agentsServiceImplementation.AddAgent(clusterNodeAgent, true);

            return clusterNodeAgent;
        }

        /// <inheritdoc/>
        public IProtectedAgent ConvertClusterNodeToAgent(IClusterNodeAgent clusterNodeAgent)
        {
            // A node whose parent cluster cannot be resolved cannot be detached, so the call stops
            // before any change.
            var clusterAgent = clusterNodeAgent.ClusterAgent;
            if (clusterAgent == null)
            {
                _logger.Error("Unable to find cluster agent for node with id {0}", clusterNodeAgent.Id);
                throw new InvalidOperationException(AgentsLocalization.ClusterAgentNotFound);
            }

            // The replication check runs before any state change, so a refused conversion leaves
            // the node untouched.
            this.CheckReplicationConvertToAgent(clusterNodeAgent, clusterAgent);
            _logger.Debug("Converting cluster node to agent ...");

            // Running jobs are cancelled first so that none keeps working against the agent object
            // that is about to be replaced.
            this._agentJobsCanceler.CancelAllJobsForAgentWithId(clusterNodeAgent.Id, false);

            // Type becomes Default, the parent link is cleared to Guid.Empty, and only the
            // IsClusterNode bit is removed. Example: IsClusterNode | IsTransferEncryption becomes
            // IsTransferEncryption.
            clusterNodeAgent.Configuration.ProtectionSettings.Change(
                settings =>
                    {
                        settings.AgentType = AgentType.Default;
                        settings.ParentClusterAgentId = Guid.Empty;
                        settings.MachineFlags &= ~MachineFlags.IsClusterNode;
                    }, true);

            // The settings are read back after the change so that the factory builds the new agent
            // from the updated type and flags.
            var agentProtectionSettings = clusterNodeAgent.Configuration.ProtectionSettings.Get();

            // The old object is removed before the new one is added, because both use the same id.
            this._agentsServiceImplementation.Remove(clusterNodeAgent);

            // The factory chooses the concrete agent from the settings; the cast throws
            // InvalidCastException if the result is not an IProtectedAgent.
            var protectedAgent = (IProtectedAgent)this._agentFactory.Create(clusterNodeAgent.Id, agentProtectionSettings);
            this._agentsServiceImplementation.AddAgent(protectedAgent, false);

            // The cluster's cached metadata is refreshed after the node leaves. Its name is
            // captured now because the cluster agent may be deleted just below.
            clusterAgent.ForceMetadataCacheUpdate();
            var clusterName = clusterAgent.ClusterName;
            // If the cluster agent reports no node agents at this point, it is deleted too; the
            // event still uses the captured name.
            if (!clusterAgent.ClusterNodeAgents.Any())
            {
                clusterAgent.Delete(false, false);
            }

            this._eventGenerator.GenerateEvent<ProtectClusterNodeConvertedToAgentEvent, ProtectClusterCompletedEventDetailsInfo>(
                new ProtectClusterCompletedEventDetailsInfo(
                    clusterName,
                    clusterNodeAgent.DisplayName,
                    clusterNodeAgent.Id));

            return protectedAgent;
        }

        /// <inheritdoc/>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Appeared after migration to latest CA")]
        public IClusterNodeAgent ConvertAgentToClusterNode(IProtectedAgent protectedAgent)
        {
            // Every check below (convertibility, cluster metadata, cluster name, matching
            // protected cluster, replication) throws before any state change, so a rejected call
            // leaves the agent as it was.
            _logger.Debug("Converting agent to cluster node ...");

            var agentInfo = protectedAgent.GetInfo();
            if (!agentInfo.IsPossibleConvertToClusterOrAgent)
            {
                _logger.Error("Protected agent '{0}' can not be converted", protectedAgent.Id);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        AgentsLocalization.CannotBeConvertedToClusterNode,
                        this._whiteLabelingService.WhiteLabelingInfo.AgentProductName));
            }

            var agentMetadata = protectedAgent.GetCachedMetadata(false);
            if (agentMetadata == null || agentMetadata.ClusterMetadata == null)
            {
                _logger.Error("Cannot get cluster metadata for agent with id '{0}'", protectedAgent.Id);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        ClustersLocalization.Culture,
                        ClustersLocalization.CannotGetClusterMetadata,
                        this._whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                        protectedAgent.Id));
            }

            var clusterName = agentMetadata.ClusterMetadata.ClusterInfo.Name;
            if (clusterName == null)
            {
                _logger.Error("Cannot get cluster name from metadata for with id '{0}'", protectedAgent.Id);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        AgentsLocalization.CannotGetClusterNameFromMetadata,
                        this._whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                        protectedAgent.Id));
            }

            // The first protected cluster agent whose cached metadata reports the same cluster
            // name is chosen. Clusters without cached metadata are skipped, which is why the
            // not-found warning also mentions an offline cluster. The name comparison is ordinal.
            var clusterAgent = this._agentsServiceImplementation.AgentsProvider.ClusterAgents.Values.FirstOrDefault(
                cluster =>
                    {
                        var metadata = cluster.GetCachedMetadata(false);
                        return metadata != null && metadata.ClusterMetadata != null && metadata.ClusterMetadata.ClusterInfo != null
                               && Equals(clusterName, metadata.ClusterMetadata.ClusterInfo.Name);
                    });
            if (clusterAgent == null)
            {
                _logger.Warn("Cluster for cluster node {0} isn't protected yet or is offline", protectedAgent.Id);
                throw new ClusterNotFoundException(
                    SafeFormatter.Format(
                        ClustersLocalization.Culture,
                        ClustersLocalization.ClusterNotProtected,
                        protectedAgent.Id));
            }

            // The agent's replication targets must already be covered by the cluster's, or the
            // conversion is refused.
            this.CheckReplicationConvertToNode(agentInfo, clusterAgent);

            // Jobs are cancelled before the settings change and the agent object is swapped.
            this._agentJobsCanceler.CancelAllJobsForAgentWithId(protectedAgent.Id, false);

            // Type becomes ClusterNode, the parent id is set to the matched cluster, and the
            // IsClusterNode bit is added while the other flags are kept.
            protectedAgent.Configuration.ProtectionSettings.Change(
                settings =>
                    {
                        settings.AgentType = AgentType.ClusterNode;
                        settings.ParentClusterAgentId = clusterAgent.Id;
                        settings.MachineFlags |= MachineFlags.IsClusterNode;
                    }, true);

            var agentProtectionSettings = protectedAgent.Configuration.ProtectionSettings.Get();

            this._agentsServiceImplementation.Remove(protectedAgent);

            // Transfer encryption is cleared on the settings handed to the factory, after the
            // Change call. Example: IsClusterNode | IsTransferEncryption becomes IsClusterNode, so
            // the new node agent is built without it.
            agentProtectionSettings.MachineFlags &= ~MachineFlags.IsTransferEncryption;
            var clusterNodeAgent = (IClusterNodeAgent)this._agentFactory.Create(
                protectedAgent.Id,
                agentProtectionSettings);
            this._agentsServiceImplementation.AddAgent(clusterNodeAgent, false);

            // Factory creation does not attach the node, so it is added to the cluster explicitly.
            clusterAgent.AddNode(clusterNodeAgent);

            // The cluster is looked up again by id in AllKnownAgents, and its metadata cache is
            // refreshed so that it reflects the new node.
            this._agentsServiceImplementation.AgentsProvider.AllKnownAgents[clusterAgent.Id].ForceMetadataCacheUpdate();

            this._eventGenerator.GenerateEvent<ProtectAgentConvertedToClusterNodeEvent, ProtectClusterCompletedEventDetailsInfo>(
                new ProtectClusterCompletedEventDetailsInfo(
                    clusterAgent.ClusterName,
                    clusterNodeAgent.DisplayName,
                    clusterNodeAgent.Id));

            return clusterNodeAgent;
        }

        /// <summary>
        /// Returns the distinct repository ids used by the cluster agent and its nodes. An unknown
        /// cluster id yields an empty sequence. Example: cluster repository A and node repositories
        /// A, B, B give A and B. The result is a lazy query, so the node list is read when the
        /// caller enumerates it.
        /// </summary>
        public IEnumerable<Guid> GetRecommendedClusterRepositoryIds(Guid clusterAgentId)
        {
            var cluster = this._agentsServiceImplementation.AgentsProvider.ClusterAgents.GetValueOrDefault(clusterAgentId);
            if (cluster == null)
            {
                return Enumerable.Empty<Guid>();
            }

            var usedRepositories = new[] { cluster.Repository.Id }.Concat(
                cluster.ClusterNodeAgents.Select(agent => agent.Repository.Id));
            return usedRepositories.Distinct();
        }

        /// <summary>
        /// Builds an AddAgentRequest, creates the agent and attaches it to the cluster, but does
        /// not register it. AddClusterAgent registers nodes in one batch through AddAgents, while
        /// AddClusterNodeAgent calls AddAgent. The cast throws if the created agent is not a
        /// cluster node.
        /// </summary>
        private IClusterNodeAgent CreateClusterNodeAgent(
            IClusterAgent clusterAgent,
            AgentDescriptor agentDescriptor,
            AgentProtectionConfiguration agentProtectionConfiguration,
            bool addDefaultProtectionGroup,
            bool isTransferEncrypted)
        {
            var addAgentRequest = new AddAgentRequest
                                      {
                                          Descriptor = agentDescriptor,
                                          AgentProtectionConfiguration = agentProtectionConfiguration,
                                          FillWithDefaultProtectionConfiguration = addDefaultProtectionGroup,
                                          IsTransferEncrypted = isTransferEncrypted
                                      };

            var clusterNodeAgent = (IClusterNodeAgent)this._agentsServiceImplementation.CreateAgent(addAgentRequest);
            clusterAgent.AddNode(clusterNodeAgent);

            _logger.Debug(
                "Agent '{0}' with id {1} has been created",
                clusterNodeAgent.DisplayName,
                clusterNodeAgent.Id);

            return clusterNodeAgent;
        }

        private IClusterAgent CreateClusterAgent(AddAgentRequest request)
        {
            _logger.Debug("Creating cluster agent '{0}'", request.Descriptor.DisplayName);
            // This changes the caller's request object; the ClusterQuorum type makes CreateAgent
            // produce an agent that the final cast can treat as IClusterAgent.
            request.Descriptor.AgentType = AgentType.ClusterQuorum;

            var clusterQuorum = this._agentsServiceImplementation.CreateAgent(request);
            _logger.Info(
                "Successfully created cluster agent '{0}' with id '{1}'",
                request.Descriptor.DisplayName,
                clusterQuorum.Id);

            return (IClusterAgent)clusterQuorum;
        }

        private void NotifyProtectClusterNodeFailed(string clusterNodeName, string clusterName, Exception ex)
        {
            _logger.WarnException(ex, "Failed protect cluster node '{0}' from '{1}' cluster", clusterNodeName, clusterName);

            // Error details are built from the exception so that the event shows why this node
            // failed.
            var eventDetails = new ProtectClusterNodeFailedEventDetailsInfo(clusterName, clusterNodeName)
                                   {
                                       ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(ex)
                                   };

            this._eventGenerator.GenerateEvent<ProtectClusterNodeFailedEvent, ProtectClusterNodeFailedEventDetailsInfo>(eventDetails);
        }

        private void NotifyProtectClusterCompleted(string clusterName, int addedNodes, int failedNodes)
        {
            _logger.Info("Cluster agent '{0}' with {1} nodes protected. Failed to protect {2} nodes.", clusterName, addedNodes, failedNodes);

            var eventDetails = new ProtectClusterCompletedEventDetailsInfo(clusterName, addedNodes, failedNodes);
            this._eventGenerator.GenerateEvent<ProtectClusterCompletedEvent, ProtectClusterCompletedEventDetailsInfo>(eventDetails);
        }

        private void NotifyProtectClusterFailed(string clusterName, Exception ex)
        {
            _logger.WarnException(ex, "Protect cluster '{0}' has failed.", clusterName);

            var eventDetails = new ProtectClusterFailedEventDetailsInfo(clusterName);
            // ex is null when every node failed without a cluster-level exception; in that case
            // the event has no error details.
            if (ex != null)
            {
                eventDetails.ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(ex);
            }

            this._eventGenerator.GenerateEvent<ProtectClusterFailedEvent, ProtectClusterFailedEventDetailsInfo>(eventDetails);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exceptions")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
        private void CheckProtectedCluster(AddClusterRequest request, CancellationToken cancellationToken)
        {
            // At least one node is required, since a cluster without nodes cannot be protected.
            if (!request.ClusterNodesToProtect.Any())
            {
                _logger.Warn(
                    "The protecting cluster '{0}' hasn't any nodes", request.Descriptor.DisplayName);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        CultureInfo.CurrentCulture,
                        ClustersLocalization.ProtectingClusterHasnotAnyNodesTemplate,
                        request.Descriptor.DisplayName));
            }

            // Lazy query over the names of the current protected agents; it is evaluated again at
            // each use below.
            var usedNames = this._agentsServiceImplementation.AgentsProvider.ProtectedAgents.Values.Select(x => x.DisplayName);
            // Nodes whose name is already in use are renamed in place to "name (cluster)".
            // Example: node "NODE1" in use and cluster "CL1" gives "NODE1 (CL1)".
            request.ClusterNodesToProtect.Where(x => usedNames.Contains(x.Descriptor.DisplayName))
                .ForEach(x =>
                        x.Descriptor.DisplayName = SafeFormatter.Format(
                            CultureInfo.InvariantCulture,
                            "{0} ({1})",
                            x.Descriptor.DisplayName,
                            request.Descriptor.DisplayName));

            // The check runs on the renamed names, so it fails only if a suffixed name clashes
            // again, for example when "NODE1 (CL1)" is itself already protected.
            if (usedNames.Intersect(request.ClusterNodesToProtect.Select(a => a.Descriptor.DisplayName)).Any())
            {
                _logger.Warn("One or more cluster nodes already protected by this core");
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        AgentsLocalization.Culture,
                        AgentsLocalization.ClusterNodeAlreadyProtected,
                        this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
            }

            // Without an explicit id, the id comes from the cluster quorum volume GUID. It falls
            // back to the display name when the metadata lacks a quorum volume or when querying it
            // throws.
            if (request.Descriptor.Id == Guid.Empty)
            {
                try
                {
                    var metadata =
                        this._agentsServiceImplementation.GetAgentSummaryMetadata(request.Descriptor, CancellationToken.None);
                    if (metadata != null && metadata.ClusterMetadata != null && metadata.ClusterMetadata.ClusterInfo != null
                        && metadata.ClusterMetadata.ClusterInfo.ClusterQuorumVolume != null)
                    {
                        request.Descriptor.Id = metadata.ClusterMetadata.ClusterInfo.ClusterQuorumVolume.VolumeGuid.ToString().ToGuid(false);
                    }
                    else
                    {
                        request.Descriptor.Id = request.Descriptor.DisplayName.ToGuid(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to get cluster quorum volume guid");
                    request.Descriptor.Id = request.Descriptor.DisplayName.ToGuid(false);
                }
            }

            // The cluster id must not belong to an agent that is already replicated, nor (next
            // check) to an already protected cluster.
            if (this._agentsServiceImplementation.AgentsProvider.ReplicatedAgents.ContainsKey(request.Descriptor.Id))
            {
                _logger.Warn(
                    "The protecting cluster '{0}' already replicating by this core", request.Descriptor.DisplayName);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        CultureInfo.CurrentCulture,
                        ClustersLocalization.ProtectingClusterAlreadyReplicatingTemplate,
                        request.Descriptor.DisplayName,
                        this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
            }

            if (this._agentsServiceImplementation.AgentsProvider.ClusterAgents.ContainsKey(request.Descriptor.Id))
            {
                _logger.Warn(
                    "The cluster '{0}' already protected",
                    request.Descriptor.DisplayName);
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        CultureInfo.CurrentCulture,
                        AgentsLocalization.ClusterAlreadyProtectedTemplate,
                        request.Descriptor.DisplayName,
                        this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
            }

            // Each node's connection is verified in sequence with the caller's cancellation token;
            // exceptions from VerifyConnect propagate. The id it returns is checked against the
            // replicated and protected agents.
            foreach (var node in request.ClusterNodesToProtect)
            {
                var nodeId = this._agentsServiceImplementation.AgentsConnectionHelper.VerifyConnect(
                    node.Descriptor, true, cancellationToken);
                // An empty node id skips the replication check, but the protected-agents lookup
                // below still runs with that id.
                if (nodeId != Guid.Empty
                    && this._agentsServiceImplementation.AgentsProvider.ReplicatedAgents.ContainsKey(nodeId))
                {
                    _logger.Warn(
                        "The protecting cluster node '{0}' already replicating by this core",
                        node.Descriptor.DisplayName);
                    throw new InvalidOperationException(
                        SafeFormatter.Format(
                            CultureInfo.CurrentCulture,
                            ClustersLocalization.ProtectingClusterNodeAlreadyReplicatingTemplate,
                            node.Descriptor.DisplayName,
                            this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
                }

                if (this._agentsServiceImplementation.AgentsProvider.ProtectedAgents.ContainsKey(nodeId))
                {
                    _logger.Warn(
                        "The agent '{0}' already protected by this core", node.Descriptor.DisplayName);
                    throw new InvalidOperationException(
                        SafeFormatter.Format(
                            CultureInfo.CurrentCulture,
                            AgentsLocalization.ClusterNodeAlreadyProtectedTemplate,
                            node.Descriptor.DisplayName,
                            this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
                }
            }
        }

        /// <summary>
        /// Detaching is allowed only if every core replicating this node also replicates some other
        /// node of the same cluster. Example: node replicated to {X, Y}, other nodes to {X} leaves
        /// Y and refuses the conversion. A node without replication always passes.
        /// </summary>
        private void CheckReplicationConvertToAgent(IClusterNodeAgent clusterNodeAgent, IClusterAgent clusterAgent)
        {
            var nodeReplicationIds =
                clusterNodeAgent.GetInfoSummary().SlaveCoreSummaryInfo.Select(core => core.Id).ToList();
            if (nodeReplicationIds.Any())
            {
                var clusterReplicationIds = clusterAgent.ClusterNodeAgents.Where(
                    node => node.Id != clusterNodeAgent.Id).SelectMany(
                    node => node.GetInfoSummary().SlaveCoreSummaryInfo.Select(core => core.Id)).Distinct();
                var notReplication = nodeReplicationIds.Except(clusterReplicationIds);
                if (notReplication.Any())
                {
                    _logger.Error(
                        "Unable to convert cluster node '{0}' to agent. Cluster is replicated", clusterNodeAgent.Id);
                    throw new InvalidOperationException(
                        SafeFormatter.Format(
                            ClustersLocalization.Culture,
                            ClustersLocalization.ClusterAgentIsReplicated,
                            this._whiteLabelingService.WhiteLabelingInfo.AgentProductName));
                }
            }
        }

        /// <summary>
        /// The agent's replication target cores must be a subset of the cluster's. Example: agent
        /// {X} and cluster {X, Y} is allowed, while agent {Z} is refused. An agent without
        /// replication always passes.
        /// </summary>
        private void CheckReplicationConvertToNode(AgentInfo agentInfo, IClusterAgent clusterAgent)
        {
            var agentReplicationIds = agentInfo.SlaveCoreInfoItems.Select(core => core.Id).ToList();
            if (agentReplicationIds.Any())
            {
                var clusterReplicationIds = clusterAgent.GetInfoSummary().SlaveCoreSummaryInfo.Select(core => core.Id);
                var notReplication = agentReplicationIds.Except(clusterReplicationIds);
                if (notReplication.Any())
                {
                    _logger.Error("Protected agent '{0}' is replicated and cannot be converted to Node", agentInfo.Id);
                    throw new InvalidOperationException(
                        SafeFormatter.Format(
                            ClustersLocalization.Culture,
                            ClustersLocalization.ClusterNodeIsReplicatedAsAgent,
                            this._whiteLabelingService.WhiteLabelingInfo.AgentProductName));
                }
            }
        }
    }
}
