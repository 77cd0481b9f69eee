/*
 * Represents an agent whose data arrives by replication from another core. Construction limits the
 * type to SlaveAgent or PendingFailover. Initialize creates the slave core implementation, which
 * handles metadata, cluster links, machine flags and all replication updates, so those members
 * need Initialize first. Reported status is forced to Idle unless a failover is pending, and
 * SetPendingFailover switches type, status and stored protection settings together.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Agents
{
    public sealed class ReplicatedAgent : Agent, IReplicatedAgent
    {
        /// <summary>
        /// Version thresholds compared against the source core's version in MachineFlags.
        /// </summary>
        private static readonly Version CurrentCoreVersion = new Version(6, 0, 0);

        private static readonly Version ReleaseCoreVersion6 = new Version(6, 0, 1);

        private ISlaveCoreAgentImplementation _implementation;

        private AgentType _agentType;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "PendingFailover", Justification = "This is a symbol name")]
        public ReplicatedAgent(Guid id, AgentType agentType) : base(id)
        {
            // Any other agent type is rejected with InvalidOperationException.
            if (agentType != AgentType.SlaveAgent && agentType != AgentType.PendingFailover)
            {
                throw new InvalidOperationException(AgentsLocalization.WrongTypeForCreationOfReplicatedAgent);
            }
            _agentType = agentType;
        }

        [ExternalDependency]
        public ISlaveCoreAgentFactory SlaveCoreAgentFactory { get; set; }

        [ExternalDependency]
        public IRemoteCoresStorage RemoteCoresStorage { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        public override AgentType AgentType => _agentType;

        /// <summary>
        /// Raw flags are returned only when the source core is known, reports a version, and that
        /// version is at least 6.0.0 but not exactly 6.0.1. For a source core at 6.1.0 the raw
        /// flags pass through. At 5.3, at 6.0.1, with no version, or when the core is absent, they
        /// go through GetCapabilityMachineFlags. When the lookup fails the first operand is true,
        /// so the null core is never dereferenced.
        /// </summary>
        public override MachineFlags MachineFlags
        {
            get
            {
                IRemoteMasterCore replicatedFromCore;
                if (!(RemoteCoresStorage.AllMasterCores.TryGetValue(_implementation.ReplicatedFromCoreId, out replicatedFromCore) &&
                      replicatedFromCore.Version != null && replicatedFromCore.Version >= CurrentCoreVersion) ||
                    replicatedFromCore.Version == ReleaseCoreVersion6)
                {
                    return GetCapabilityMachineFlags(_implementation.MachineFlags);
                }
                return _implementation.MachineFlags;
            }
        }

        public override bool IsCluster => _implementation.IsCluster;

        public override Guid ParentClusterId => _implementation.ParentClusterId;

        public override Guid ParentAgentId => _implementation.ParentAgentId;

        public Guid ReplicatedFromCoreId => _implementation.ReplicatedFromCoreId;

        protected override bool IsPossibleConvertToClusterOrAgent => false;

        private bool IsEsxServer => _implementation.MachineFlags.HasFlag(MachineFlags.IsEsxServer);

        /// <summary>
        /// Base initialization runs first; the implementation is then created from this agent, and
        /// the starting status follows the type given to the constructor.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _implementation = SlaveCoreAgentFactory.Create(this);
            var status = _agentType == AgentType.PendingFailover ? AgentStatus.PendingFailover : AgentStatus.Idle;
            
            SetAgentStatus(status);
        }

        /// <summary>
        /// Any status other than PendingFailover is shown as Idle.
        /// </summary>
        public override AgentDashboardInfo GetDashboardInfo()
        {
            var info = base.GetDashboardInfo();

            if (info.Status != AgentStatus.PendingFailover)
                info.Status = AgentStatus.Idle;

            return info;
        }

        public override AgentInfo GetInfo()
        {
            var info = base.GetInfo();
            // When no snapshot is scheduled, NextSnapshot gets the DateTime default.
            info.NextSnapshot = AgentsSnapshotsAgendaProvider.NextSnapshotTime(Id) ?? default(DateTime);

            if (info.Status != AgentStatus.PendingFailover)
                info.Status = AgentStatus.Idle;

            return info;
        }

        /// <summary>
        /// A cluster gathers summaries of replicated agents whose ParentClusterId is this Id;
        /// otherwise, an ESX server gathers those whose ParentAgentId is this Id. A cluster is
        /// never also checked as an ESX server.
        /// </summary>
        public override AgentInfoSummary GetInfoSummary()
        {
            var info = base.GetInfoSummary();

            if (IsCluster)
            {
                info.NodesInfo.AddRange(AgentsProvider.ReplicatedAgents.Values.Where(x => x.ParentClusterId == Id).Select(x => x.GetInfoSummary()));
            }
            else if (IsEsxServer)
            {
                info.VirtualMachinesInfo.AddRange(AgentsProvider.ReplicatedAgents.Values.Where(x => x.ParentAgentId == Id).Select(x => x.GetInfoSummary()));
            }

            return info;
        }

        /// <summary>
        /// This and the next four methods pass replication updates unchanged to the implementation
        /// created in Initialize.
        /// </summary>
        public void ChangeAgentReplicatedCoreInfo(RemoteCoreSummaryInfo info)
        {
            _implementation.ChangeAgentReplicatedCoreInfo(info);
        }

        public void SetReplicatedAgentRepository(Guid repositoryId)
        {
            _implementation.SetReplicatedAgentRepository(repositoryId);
        }

        public void SetAgentDataStoreStatus(bool enableSafeDataStoring)
        {
            _implementation.SetAgentDataStoreStatus(enableSafeDataStoring);
        }

        public void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo)
        {
            _implementation.UpdateAgentInfo(agentInfo);
        }

        public void WriteReplicatedAgentData(RemoteReplicatedAgentData agentData)
        {
            _implementation.WriteReplicatedAgentData(agentData);
        }

        /// <summary>
        /// The delete job runs before the implementation removes the agent's data file.
        /// </summary>
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            ExecuteDeleteAgentJob(deleteRecoveryPoints);
            _implementation.DeleteAgentDataFile();
        }

        public override AgentMetadata GetMetadata(System.Threading.CancellationToken cancellationToken)
        {
            return _implementation.GetMetadata();
        }

        public void ChangeAgentName(string newName)
        {
            _implementation.ChangeAgentName(newName);
        }

        public override Common.Contracts.Metadata.AgentSummaryMetadata GetSummaryMetadata(System.Threading.CancellationToken cancellationToken)
        {
            return _implementation.GetSummaryMetadata();
        }

        /// <summary>
        /// Type and status change together, and the new type is written to the protection settings
        /// so the stored configuration matches the agent.
        /// </summary>
        public void SetPendingFailover(bool isPendingFailover)
        {
            if (isPendingFailover)
            {
                _agentType = AgentType.PendingFailover;
                SetAgentStatus(AgentStatus.PendingFailover);
            }
            else
            {
                _agentType = AgentType.SlaveAgent;
                SetAgentStatus(AgentStatus.Idle);
            }
            Configuration.ProtectionSettings.Change(settings => settings.AgentType = _agentType);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
