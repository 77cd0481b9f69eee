/*
 * Holds every agent of the Core in a set of dictionaries, one per kind, filled by a type test on
 * each added agent. Add, Remove and ClearAgents change the dictionaries under one lock so that
 * writers cannot interleave. Readers use the dictionaries directly and may see an agent in one
 * collection a moment before another. LoadAgents feeds a sequence of stored agents through Add and
 * sets AgentsLoaded when the sequence has ended; ClearAgents empties everything and resets that
 * flag.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.HyperV.Agents;
    using Replay.Core.Contracts.VSphere;
    using Replay.Logging;

    /// <summary>
    /// The agents the Core knows, by kind. An agent is listed in every collection whose kind it
    /// has, so a Hyper-V virtual machine agent is also a protected agent. Recovery points backup
    /// agents are known agents, but not among <see cref="AllAgents"/>.
    /// </summary>
    public class AgentsStorage : IAgentsStorage
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Serializes only the writing methods; the getters below hand out the dictionaries
        /// themselves, and readers use them without this lock.
        /// </summary>
        private readonly object _syncRoot = new object();

        private readonly AgentsDictionary<IAgent> _allAgents = new AgentsDictionary<IAgent>();
        /// <summary>
        /// Holds every agent, recovery points backup agents included; _allAgents above holds the
        /// same agents without them.
        /// </summary>
        private readonly AgentsDictionary<IAgent> _allKnownAgents = new AgentsDictionary<IAgent>();
        private readonly AgentsDictionary<IProtectedAgent> _protectedAgents = new AgentsDictionary<IProtectedAgent>();
        private readonly AgentsDictionary<IReplicatedAgent> _replicatedAgents = new AgentsDictionary<IReplicatedAgent>();
        private readonly AgentsDictionary<IRecoveryPointsOnlyAgent> _recoveryPointsOnlyAgents = new AgentsDictionary<IRecoveryPointsOnlyAgent>();
        private readonly AgentsDictionary<IRecoveryPointsBackupAgent> _recoveryPointsBackupAgents = new AgentsDictionary<IRecoveryPointsBackupAgent>();
        private readonly AgentsDictionary<IClusterAgent> _clusterAgents = new AgentsDictionary<IClusterAgent>();
        private readonly AgentsDictionary<IClusterNodeAgent> _clusterNodesAgents = new AgentsDictionary<IClusterNodeAgent>();
        private readonly AgentsDictionary<IEsxServerAgent> _esxServerAgents = new AgentsDictionary<IEsxServerAgent>();
        private readonly AgentsDictionary<IEsxVirtualMachineAgent> _esxVirtualMachineAgents = new AgentsDictionary<IEsxVirtualMachineAgent>();
        private readonly AgentsDictionary<IHyperVServerAgent> _hyperVServerAgents = new AgentsDictionary<IHyperVServerAgent>();
        private readonly AgentsDictionary<IHyperVClusterAgent> _hyperVClusterAgents = new AgentsDictionary<IHyperVClusterAgent>();
        private readonly AgentsDictionary<IHyperVVirtualMachineAgent> _hyperVVirtualMachineAgents = new AgentsDictionary<IHyperVVirtualMachineAgent>();

        /// <summary>
        /// Volatile because readers on other threads check it without taking the lock.
        /// </summary>
        private volatile bool _agentsLoaded;

        public IAgentsDictionary<IAgent> AllAgents { get { return _allAgents; } }

        public IAgentsDictionary<IAgent> AllKnownAgents { get { return _allKnownAgents; } }

        public IAgentsDictionary<IProtectedAgent> ProtectedAgents { get { return _protectedAgents; } }

        public IAgentsDictionary<IReplicatedAgent> ReplicatedAgents { get { return _replicatedAgents; } }

        public IAgentsDictionary<IRecoveryPointsOnlyAgent> RecoveryPointsOnlyAgents { get { return _recoveryPointsOnlyAgents; } }

        public IAgentsDictionary<IRecoveryPointsBackupAgent> RecoveryPointsBackupAgents { get { return _recoveryPointsBackupAgents; } }

        public IAgentsDictionary<IClusterAgent> ClusterAgents { get { return _clusterAgents; } }

        public IAgentsDictionary<IClusterNodeAgent> ClusterNodesAgents { get { return _clusterNodesAgents; } }

        public IAgentsDictionary<IEsxServerAgent> EsxServerAgents { get { return _esxServerAgents; } }

        public IAgentsDictionary<IEsxVirtualMachineAgent> EsxVirtualMachineAgents { get { return _esxVirtualMachineAgents; } }

        public IAgentsDictionary<IHyperVServerAgent> HyperVServerAgents { get { return _hyperVServerAgents; } }

        public IAgentsDictionary<IHyperVClusterAgent> HyperVClusterAgents { get { return _hyperVClusterAgents; } }

        public IAgentsDictionary<IHyperVVirtualMachineAgent> HyperVVirtualMachineAgents { get { return _hyperVVirtualMachineAgents; } }

        /// <summary>
        /// True once <see cref="LoadAgents"/> has gone through every stored agent.
        /// </summary>
        public bool AgentsLoaded
        {
            get { return _agentsLoaded; }
        }

        /// <summary>
        /// Adds every agent of the sequence. An agent that fails to load is logged; the agents loaded
        /// before it stay, and the sequence goes on only if it can (an iterator that threw ends there).
        /// </summary>
        public void LoadAgents(IEnumerable<IAgent> agents)
        {
            // Cleared first so the flag reads false for as long as the load runs, even when agents
            // were loaded before.
            _agentsLoaded = false;
            // The enumerator is driven by hand so that an exception from MoveNext or Current can
            // be caught for one agent; a foreach would end the load at the first failure.
            using (var enumerator = agents.GetEnumerator())
            {
                while (true)
                {
                    IAgent agent;
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }

                        agent = enumerator.Current;
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorException(exception, "Unable to load an agent");
                        // After a failure the loop asks for the next agent; whether more come
                        // depends on the sequence itself.
                        continue;
                    }

                    // Null entries are skipped rather than passed to Add, which would throw
                    // ArgumentNullException.
                    if (agent != null)
                    {
                        Add(agent);
                    }
                }
            }

            _agentsLoaded = true;
            // LoadAgents does not clear the dictionaries, so the count includes agents added
            // before the call, and recovery points backup agents too.
            Logger.Info("{0} agents loaded", _allKnownAgents.Count);
        }

        public void Add(IAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // Re-adding an id overwrites its entry in each dictionary whose kind the new object
            // has; entries in dictionaries it does not match are left as they were.
            lock (_syncRoot)
            {
                _allKnownAgents.Add(agent);
                // Recovery points backup agents are kept out of AllAgents but still go into every
                // kind dictionary they match below.
                if (!(agent is IRecoveryPointsBackupAgent))
                {
                    _allAgents.Add(agent);
                }

                // Each AddIf tests the runtime type, so one agent can land in several
                // dictionaries: a Hyper-V virtual machine agent that is also a protected agent
                // goes into both.
                AddIf(_protectedAgents, agent);
                AddIf(_replicatedAgents, agent);
                AddIf(_recoveryPointsOnlyAgents, agent);
                AddIf(_recoveryPointsBackupAgents, agent);
                AddIf(_clusterAgents, agent);
                AddIf(_clusterNodesAgents, agent);
                AddIf(_esxServerAgents, agent);
                AddIf(_esxVirtualMachineAgents, agent);
                AddIf(_hyperVServerAgents, agent);
                AddIf(_hyperVClusterAgents, agent);
                AddIf(_hyperVVirtualMachineAgents, agent);
            }
        }

        public void Remove(IAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // Removal is by id alone, so any object with the same id removes the stored one; a
            // dictionary that lacks the id is left unchanged.
            var id = agent.Id;
            lock (_syncRoot)
            {
                _allKnownAgents.Remove(id);
                _allAgents.Remove(id);
                _protectedAgents.Remove(id);
                _replicatedAgents.Remove(id);
                _recoveryPointsOnlyAgents.Remove(id);
                _recoveryPointsBackupAgents.Remove(id);
                _clusterAgents.Remove(id);
                _clusterNodesAgents.Remove(id);
                _esxServerAgents.Remove(id);
                _esxVirtualMachineAgents.Remove(id);
                _hyperVServerAgents.Remove(id);
                _hyperVClusterAgents.Remove(id);
                _hyperVVirtualMachineAgents.Remove(id);
            }
        }

        public void ClearAgents()
        {
            lock (_syncRoot)
            {
                _allKnownAgents.Clear();
                _allAgents.Clear();
                _protectedAgents.Clear();
                _replicatedAgents.Clear();
                _recoveryPointsOnlyAgents.Clear();
                _recoveryPointsBackupAgents.Clear();
                _clusterAgents.Clear();
                _clusterNodesAgents.Clear();
                _esxServerAgents.Clear();
                _esxVirtualMachineAgents.Clear();
                _hyperVServerAgents.Clear();
                _hyperVClusterAgents.Clear();
                _hyperVVirtualMachineAgents.Clear();
                // Reset inside the lock so the flag turns false together with the emptying of the
                // collections.
                _agentsLoaded = false;
            }
        }

        private static void AddIf<T>(AgentsDictionary<T> dictionary, IAgent agent) where T : class, IAgent
        {
            // The as-cast gives null for an agent not of that kind, which leaves the dictionary
            // untouched.
            var typed = agent as T;
            if (typed != null)
            {
                dictionary.Add(typed);
            }
        }
    }
}
