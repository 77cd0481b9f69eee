/*
 * Represents a protected agent whose data is replicated from a master core, passing replication
 * work to an implementation object made by an injected factory. Initialize must run before
 * anything that touches that object, because the object is null until then. MachineFlags consults
 * the stored master cores to decide whether the slave's flags are reduced to capability flags for
 * older masters. The agent type can switch from Failover to Protected, and deletion also removes
 * the replicated agent data file.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Agents
{
    public class FailoverAgent : ProtectedAgent, IFailoverAgent
    {
        /// <summary>
        /// Read by Initialize, so it must be assigned before Initialize runs.
        /// </summary>
        [ExternalDependency]
        public ISlaveCoreAgentFactory SlaveCoreAgentFactory { get; set; }

        /// <summary>
        /// Read on every MachineFlags access to look up the master core this agent was replicated
        /// from.
        /// </summary>
        [ExternalDependency]
        public IRemoteCoresStorage RemoteCoresStorage { get; set; }

        /// <summary>
        /// MachineFlags treats a master reporting a version below this one as older.
        /// </summary>
        private static readonly Version CurrentCoreVersion = new Version(6, 0, 0);
        /// <summary>
        /// A master at exactly this version is handled like an older one as well.
        /// </summary>
        private static readonly Version ReleaseCoreVersion6 = new Version(6, 0, 1);

        private ISlaveCoreAgentImplementation _implementation;

        /// <summary>
        /// Starts as Failover, and only ConvertToProtected changes it.
        /// </summary>
        private AgentType _agentType = AgentType.Failover;

        public FailoverAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId, agentClient, machineFlags) {
        }

        public override AgentType AgentType {
            get { return _agentType; }
        }

        public override MachineFlags MachineFlags {
            get {
                IRemoteMasterCore remoteCore;
                // Reduced flags are used when the master core is unknown, reports no version, is
                // below 6.0.0, or is exactly 6.0.1. For example, a master at 5.3 or at 6.0.1 gets
                // GetCapabilityMachineFlags, while a master at 6.0.0 or 6.2 gets the raw flags.
                var isPriorSupportOnSlaveCore = !RemoteCoresStorage.AllMasterCores.TryGetValue(_implementation.ReplicatedFromCoreId, out remoteCore) ||
                    remoteCore.Version == null ||
                    remoteCore.Version < CurrentCoreVersion ||
                    remoteCore.Version == ReleaseCoreVersion6;

                if (isPriorSupportOnSlaveCore) {
                    return GetCapabilityMachineFlags(_implementation.MachineFlags);
                } else
                    return _implementation.MachineFlags;
            }
        }

        public Guid ReplicatedFromCoreId
        {
            get { return _implementation.ReplicatedFromCoreId; }
        }

        public override void Initialize() {
            base.Initialize();
            // base.Initialize runs first, and the factory receives this agent. Before this line,
            // every member that reads _implementation would throw a NullReferenceException.
            _implementation = SlaveCoreAgentFactory.Create(this);
        }

        public void ChangeAgentReplicatedCoreInfo(RemoteCoreSummaryInfo info) {
            _implementation.ChangeAgentReplicatedCoreInfo(info);
        }

        public void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo) {
            _implementation.UpdateAgentInfo(agentInfo);
        }

        public void WriteReplicatedAgentData(RemoteReplicatedAgentData agentData) {
            _implementation.WriteReplicatedAgentData(agentData);
        }

        public void ChangeAgentName(string newName) {
            _implementation.ChangeAgentName(newName);
        }

        public void SetReplicatedAgentRepository(Guid repositoryId) {
            _implementation.SetReplicatedAgentRepository(repositoryId);
        }

        public void SetAgentDataStoreStatus(bool enableSafeDataStoring) {
            _implementation.SetAgentDataStoreStatus(enableSafeDataStoring);
        }

        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false) {
            // keepTrackingChanges is always passed to the base as false, whatever the caller
            // gives. The data file is removed only after the base delete returns, so if the base
            // delete throws, the file stays.
            base.Delete(deleteRecoveryPoints, keepTrackingChanges: false);

            _implementation.DeleteAgentDataFile();
        }

        public void ConvertToProtected() {
            // Only the reported type changes. _implementation is kept, so the replication members
            // still forward to it.
            _agentType = AgentType.Protected;

            _implementation.DeleteAgentDataFile();
        }

        public void SetPendingFailover(bool isPendingFailover) {
            // Always throws for this agent type, whatever the argument.
            throw new InvalidOperationException(AgentsLocalization.NotApplicableForThisAgentType);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

    }
}
