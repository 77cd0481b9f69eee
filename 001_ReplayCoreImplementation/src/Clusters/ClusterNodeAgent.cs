namespace Replay.Core.Implementation.Clusters
{
    #region Namespace Imports

    
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Implementation.Agents;

    #endregion

    /// <summary>
    /// ClusterNodeAgent representation
    /// </summary>
    public class ClusterNodeAgent : ProtectedAgent, IClusterNodeAgent
    {
        /// <summary>
        /// The cluster metadata lock
        /// </summary>
        private readonly object _clusterMetadataLock;
        
        /// <summary>
        /// The cluster summary metadata lock
        /// </summary>
        private readonly object _clusterSummaryMetadataLock;
        
        /// <summary>
        /// The cluster lock
        /// </summary>
        private readonly object _clusterLock;

        /// <summary>
        /// Cluster agent Id
        /// </summary>
        private Guid _parentClusterAgentId;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterNodeAgent"/> class.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="agentClient">The agent client.</param>
        /// <param name="machineFlags">Machine flags.</param>
        public ClusterNodeAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId, agentClient, machineFlags)
        {
            // Each lock guards one kind of request on this node only; nodes of the same cluster do
            // not share them.
            _clusterMetadataLock = new object();
            _clusterSummaryMetadataLock = new object();
            _clusterLock = new object();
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
                return AgentType.ClusterNodeAgent;
            }
        }

        /// <summary>
        /// Gets machine flags.
        /// </summary>
        public override MachineFlags MachineFlags
        {
            get
            {
                // The Node flag is always added on top of the flags given at construction.
                return base.MachineFlags | MachineFlags.Node;
            }
        }

        /// <summary>
        /// Gets id of parent cluster.
        /// </summary>
        public override Guid ParentClusterId
        {
            get
            {
                return _parentClusterAgentId;
            }
        }

        /// <summary>
        /// Gets or sets the cluster agent.
        /// </summary>
        /// <value>
        /// The cluster agent.
        /// </value>
        public IClusterAgent ClusterAgent
        {
            get
            {
                // Resolved by id on every read, so this is null when the id is Guid.Empty or the
                // cluster is no longer in the provider.
                return AgentsProvider.ClusterAgents.GetValueOrDefault(_parentClusterAgentId);
            }

            set
            {
                // Assigning null detaches the node and stores Guid.Empty. Either value is written
                // into the protection settings so it survives a restart.
                _parentClusterAgentId = value != null ? value.Id : Guid.Empty;
                Configuration.ProtectionSettings.Change(setting => setting.ParentClusterAgentId = _parentClusterAgentId, true);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is possible convert to cluster or agent.
        /// </summary>
        protected override bool IsPossibleConvertToClusterOrAgent
        {
            // Unlike a cluster, a node can be converted into a cluster or a plain agent.
            get { return true; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The parent cluster id is restored from saved settings after base initialization.
            // Without settings it stays Guid.Empty.
            var settings = Configuration.ProtectionSettings.Get();

            if (settings != null)
            {
                _parentClusterAgentId = settings.ParentClusterAgentId;
            }
        }

        /// <summary>
        /// Gets the cluster metadata.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>
        /// Metadata object.
        /// </returns>
        public AgentMetadata GetCluster(CancellationToken cancellationToken)
        {
            return AgentClientSend(() =>
            {
                lock (_clusterMetadataLock)
                {
                    // Cluster metadata is fetched through this node's own client and its metadata
                    // credentials.
                    return GetAgentClient().GetClusterMetadata(ReadMetadataCredentials(), cancellationToken);
                }
            });
        }

        /// <summary>
        /// Gets the cluster summary metadata.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>
        /// Metadata object.
        /// </returns>
        public AgentSummaryMetadata GetClusterSummary(CancellationToken cancellationToken)
        {
            return AgentClientSend(() =>
            {
                lock (_clusterSummaryMetadataLock)
                {
                    return GetAgentClient().GetClusterSummaryMetadata(ReadMetadataCredentials(), cancellationToken);
                }
            });
        }

        /// <summary>
        /// Deletes this agent from Core.
        /// </summary>
        /// <param name="deleteRecoveryPoints">True to delete recovery points, otherwise keep recovery points.</param>
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            // Node deletion always goes through DeleteNode, the same path the cluster uses when it
            // removes its nodes.
            DeleteNode(deleteRecoveryPoints);
        }

        /// <summary>
        /// Deletes node.
        /// </summary>
        /// <param name="deleteRecoveryPoints">True to delete recovery points, otherwise keep recovery points.</param>
        public void DeleteNode(bool deleteRecoveryPoints)
        {
            // Only deleteRecoveryPoints is passed on.
            base.Delete(deleteRecoveryPoints);
        }

        /// <summary>
        /// Get license states
        /// </summary>
        /// <returns>The license states.</returns>
        protected override AgentLicenseStates GetLicenseStates()
        {
            return AgentLicenseStates.CommunicationsReady;
        }

        /// <summary>
        /// Called when agent is validated and its version has changed
        /// </summary>
        /// <param name="agentMetadata">Metadata responded by agent</param>
        protected override void OnAgentVersionChanged(AgentMetadata agentMetadata)
        {
            // The cluster's credentials are only rechecked when this node reports a new version
            // and its parent cluster is known.
            var clusterAgent = ClusterAgent;
            if (clusterAgent != null && agentMetadata.Version != LastKnownVersion)
            {
                // Read, check and write-back of the cluster's credentials happen under this node's
                // lock, so concurrent version changes on this node do not interleave.
                lock (_clusterLock)
                {
                    var clusterAgentConfig = clusterAgent.Configuration.ProtectionSettings.Get();

                    // The cluster's stored metadata credentials are checked against the features
                    // the node now reports.
                    AgentsValidationHelper.VerifyOldAgentsMetadataCredentials(clusterAgentConfig.MetadataCredentials, agentMetadata.AgentFeatures);

                    // The credentials are written back to the cluster's settings, not the node's,
                    // because cluster metadata is read with them.
                    clusterAgent.Configuration.ProtectionSettings.Change(c => c.MetadataCredentials = clusterAgentConfig.MetadataCredentials, true);
                }
            }

            // The base handling runs last, after the cluster's credentials are updated.
            base.OnAgentVersionChanged(agentMetadata);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
