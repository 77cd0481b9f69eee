namespace Replay.Core.Implementation.Clusters
{
    #region Namespace Imports

    
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Implementation.Agents;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    #endregion

    /// <summary>
    /// ClusterAgent representation
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "There is no additional actions here")]
    public class ClusterAgent : ProtectedAgent, IClusterAgent
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The agent metadata lock
        /// </summary>
        private readonly object _agentMetadataLock;

        /// <summary>
        /// The agent summary metadata lock
        /// </summary>
        private readonly object _agentSummaryMetadataLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterAgent"/> class.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="machineFlags">Machine flags.</param>
        public ClusterAgent(Guid agentId, MachineFlags machineFlags)
            : base(agentId, null, machineFlags)
        {
            // Full and summary metadata use separate locks, so one slow read does not block the
            // other kind; requests of the same kind are serialized.
            _agentMetadataLock = new object();
            _agentSummaryMetadataLock = new object();
        }

        /// <summary>
        /// Gets a value indicating whether this is cluster.
        /// </summary>
        public override bool IsCluster
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the type of the agent.
        /// </summary>
        /// <value>
        /// The type of the agent.
        /// </value>
        public override AgentType AgentType
        {
            get
            {
                return AgentType.ClusterAgent;
            }
        }

        /// <summary>
        /// Gets machine flags.
        /// </summary>
        public override MachineFlags MachineFlags
        {
            get
            {
                // The Cluster flag is always added on top of the flags given at construction.
                return base.MachineFlags | MachineFlags.Cluster;
            }
        }

        /// <summary>
        /// Gets the name of the cluster.
        /// </summary>
        /// <value>
        /// The name of the cluster.
        /// </value>
        public string ClusterName
        {
            get
            {
                return DisplayName;
            }
        }

        /// <summary>
        /// Gets the cluster nodes.
        /// </summary>
        /// <value>
        /// The cluster nodes.
        /// </value>
        public ICollection<IClusterNodeAgent> ClusterNodeAgents
        {
            get
            {
                // Membership is derived each time from the node side: a node belongs here when its
                // ClusterAgent is this instance. The result is a new list, a snapshot that later
                // changes do not affect.
                return AgentsProvider.ClusterNodesAgents.Values
                            .Where(x => x.ClusterAgent == this)
                            .ToList();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is possible convert to cluster or agent.
        /// </summary>
        protected override bool IsPossibleConvertToClusterOrAgent
        {
            // A cluster cannot be converted into a cluster or a plain agent; node agents can.
            get { return false; }
        }

        /// <summary>
        /// Gets the first reachable node.
        /// </summary>
        /// <returns>Reachable node.</returns>
        public IClusterNodeAgent GetFirstReachableNode()
        {
            // Returns null when no node is reachable.
            return ClusterNodeAgents.FirstOrDefault(x => x.IsReachable());
        }

        /// <summary>
        /// Gets the agent metadata.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>
        /// Metadata object.
        /// </returns>
        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            // The cluster has no client of its own (null passed to the base), so metadata travels
            // through a reachable node's client.
            return AgentClientSend(() =>
            {
                lock (_agentMetadataLock)
                {
                    var metadata = MetadataHelper.GetMetadata(this, cancellationToken);

                    if (metadata != null)
                    {
                        // Metadata is rejected if its agent id does not match this cluster; null
                        // metadata is passed through unchecked.
                        VerifyAgentId(metadata.AgentId);
                    }

                    return metadata;
                }
            });
        }

        /// <summary>
        /// Gets the agent summary metadata.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>
        /// Agent summary metadata.
        /// </returns>
        public override AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken)
        {
            return AgentClientSend(() =>
            {
                lock (_agentSummaryMetadataLock)
                {
                    var metadata = MetadataHelper.GetSummaryMetadata(this, cancellationToken);

                    if (metadata != null)
                    {
                        VerifyAgentId(metadata.AgentId);
                    }

                    return metadata;
                }
            });
        }

        /// <summary>
        /// Verifies the connection to this agent. Throws <see cref="AgentConnectionException"/> if failed.
        /// </summary>
        /// <param name="cancellationToken">C# cancellation token.</param>
        /// <exception cref="AgentConnectionException">Thrown if unable to verify connection.</exception>
        public override void VerifyConnect(CancellationToken cancellationToken)
        {
            // Reachability is decided only by the nodes, and the cancellation token is not used.
            if (!IsReachable())
            {
                throw new AgentConnectionException(AgentsLocalization.CannotConnectToAgent);
            }
        }

        /// <summary>
        /// Returns agent info.
        /// </summary>
        /// <returns>
        /// AgentInfo object.
        /// </returns>
        public override AgentInfoSummary GetInfoSummary()
        {
            var agentInfo = base.GetInfoSummary();

            // Add nodes of cluster
            foreach (var clusterNode in ClusterNodeAgents)
            {
                // Each node's summary is nested in the cluster's summary, in the order of the
                // membership snapshot.
                agentInfo.NodesInfo.Add(clusterNode.GetInfoSummary());
            }

            return agentInfo;
        }

        /// <summary>
        /// Gets the agent client.
        /// </summary>
        /// <returns>Agent client.</returns>
        public override IAgentClient GetAgentClient()
        {
            var node = GetFirstReachableNode();
            // Null when no node is reachable. Reachability is asked again here, so it can differ
            // from an earlier IsReachable result.
            return node != null ? node.GetAgentClient() : null;
        }

        /// <summary>
        /// Determines whether this instance is reachable.
        /// </summary>
        /// <returns>Indicating whether this instance is reachable.</returns>
        public override bool IsReachable()
        {
            // Check if any node is reachable, cause we can always retrieve cluster metadata from it
            return ClusterNodeAgents.Any(node => node.IsReachable());
        }

        /// <summary>
        /// Deletes this agent from Core.
        /// </summary>
        /// <param name="deleteRecoveryPoints">True to delete recovery points, otherwise keep recovery points.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is correct")]
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            _logger.Debug("Removing cluster {0}", Id);

            // Nodes are removed in parallel. One node's failure is logged and does not stop the
            // others or the cluster's own deletion.
            Parallel.ForEach(ClusterNodeAgents, nodeAgent =>
            {
                try
                {
                    RemoveNodeInternal(nodeAgent, deleteRecoveryPoints);
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "Unable delete cluster agent {0} with id {1}", nodeAgent.DisplayName, nodeAgent.Id);
                }
            });

            // The cluster itself is deleted even if some nodes could not be removed.
            base.Delete(deleteRecoveryPoints, keepTrackingChanges);

            _logger.Info("Cluster {0} was deleted successfully", Id);
        }

        /// <summary>
        /// Adds the node.
        /// </summary>
        /// <param name="clusterNodeAgent">The cluster node agent.</param>
        public void AddNode(IClusterNodeAgent clusterNodeAgent)
        {
            // Ownership is stored only on the node, and the node's setter persists the parent id
            // in its protection settings.
            clusterNodeAgent.ClusterAgent = this;

            _logger.Debug("Added cluster agent '{0}' to cluster '{1}'", clusterNodeAgent.DisplayName, DisplayName);
        }

        /// <summary>
        /// Reconnects to the agent.
        /// </summary>
        /// <param name="agentDescriptor">The agent descriptor.</param>
        public override void Repair(AgentDescriptor agentDescriptor)
        {
            // A cluster is reached through its nodes, so it cannot be reconnected with a
            // descriptor of its own.
            throw new NotSupportedException(ClustersLocalization.RepairNotAllowed);
        }

        /// <summary>
        /// Get license states
        /// </summary>
        /// <returns>The license states.</returns>
        protected override AgentLicenseStates GetLicenseStates()
        {
            // License state is fixed at CommunicationsReady for clusters.
            return AgentLicenseStates.CommunicationsReady;
        }

        /// <summary>
        /// Called when agent is validated and its version has changed
        /// </summary>
        /// <param name="agentMetadata">Metadata responded by agent</param>
        protected override void OnAgentVersionChanged(AgentMetadata agentMetadata)
        {
        }

        /// <summary>
        /// Removes the node internal.
        /// </summary>
        /// <param name="clusterNodeAgent">The cluster node agent.</param>
        /// <param name="deleteRecoveryPoints">if set to <c>true</c> [delete recovery points].</param>
        /// <exception cref="System.InvalidOperationException">Node is not managed by current cluster</exception>
        private void RemoveNodeInternal(IClusterNodeAgent clusterNodeAgent, bool deleteRecoveryPoints)
        {
            // The Delete snapshot only holds nodes owned here, so this throws only if ownership
            // changed after the snapshot was taken. Delete catches the exception and logs it as a
            // warning.
            if (clusterNodeAgent.ClusterAgent != this)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ClustersLocalization.Culture, ClustersLocalization.NodeNotOwnedByCluster, clusterNodeAgent.Id, Id));
            }

            // Calls DeleteNode, not Delete, so the node runs the plain agent deletion.
            clusterNodeAgent.DeleteNode(deleteRecoveryPoints);

            _logger.Debug("Cluster agent '{0}' removed from cluster {1}", clusterNodeAgent.Id, Id);
        }
    }
}
