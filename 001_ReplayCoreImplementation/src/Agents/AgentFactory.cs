/*
 * Turns protection settings, or recovery point info, into agent objects and passes each one to the
 * dependency injector before returning it. CreateInstance works in two steps: the first switch
 * obtains a client from the client factory by agent type, and the second chooses the agent class.
 * Replicated, cluster, recovery-points and Hyper-V cluster agents are built from the id alone,
 * without a client. A type that the second switch does not list raises NotSupportedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Clusters;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.VSphere;

namespace Replay.Core.Implementation.Agents
{
    public class AgentFactory : IAgentFactory
    {
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IDependencyInjector _dependencyInjector;

        public AgentFactory(IAgentClientFactory agentClientFactory, IDependencyInjector dependencyInjector)
        {
            _agentClientFactory = agentClientFactory;
            _dependencyInjector = dependencyInjector;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is a factory")]
        public IAgent Create(Guid agentId, AgentProtectionSettings protectionSettings, X509Certificate2 certificate = null)
        {
            // The settings become a descriptor that carries the given id; the certificate is
            // optional and only some agent types use it.
            AgentDescriptor descriptor = protectionSettings.ToDescriptor(agentId);
            IAgent agent = CreateInstance(descriptor, certificate);
            // Injection runs after construction, so callers always receive an initialized agent.
            _dependencyInjector.InitializeObject(agent);
            return agent;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is a factory")]
        public IAgent Create(AgentRecoveryPointsInfo agentRecoveryPointsInfo)
        {
            // Null input is rejected early, before the repository summary is read.
            if (agentRecoveryPointsInfo == null)
            {
                throw new ArgumentNullException("agentRecoveryPointsInfo");
            }

            // A Backup repository summary selects RecoveryPointsBackupAgent; any other repository
            // type, or a null summary, gives RecoveryPointsOnlyAgent.
            IAgent agent = agentRecoveryPointsInfo.RepositorySummaryInfo != null &&
                           agentRecoveryPointsInfo.RepositorySummaryInfo.RepositoryType ==
                              Common.Contracts.Repositories.RepositoryType.Backup
                              ? (IAgent)new RecoveryPointsBackupAgent(agentRecoveryPointsInfo)
                              : new RecoveryPointsOnlyAgent(agentRecoveryPointsInfo);

            _dependencyInjector.InitializeObject(agent);
            return agent;
        }

        private IAgent CreateInstance(AgentDescriptor agentDescriptor, X509Certificate2 certificate)
        {
            // The client stays null for types the first switch skips; their agent classes in the
            // second switch take no client.
            IAgentClient agentClient = null;

            switch (agentDescriptor.AgentType)
            {
                // ESX clients use no certificate, so the descriptor-only overload is enough.
                case AgentType.EsxServer:
                case AgentType.EsxVm:
                    agentClient = _agentClientFactory.Create(agentDescriptor);
                    break;
                // The certificate may be null; the client factory then falls back to its default
                // client certificate.
                case AgentType.HyperVServer:
                case AgentType.HyperVVm:
                    agentClient = _agentClientFactory.Create(agentDescriptor, certificate);
                    break;
                case AgentType.Server:
                case AgentType.SeamlessFailover:
                case AgentType.ClusterNode:
                    // Both paths give a client without the descriptor's credentials. With a
                    // certificate, the descriptor overload's default branch uses that certificate;
                    // without one, Create(Uri) uses the default certificate.
                    agentClient = certificate != null
                        ? _agentClientFactory.Create(agentDescriptor, certificate)
                        : _agentClientFactory.Create(agentDescriptor.HostUri);
                    break;
            }

            switch (agentDescriptor.AgentType)
            {
                case AgentType.Server:
                    return new ProtectedAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.ReplicatedReceiver:
                case AgentType.ReplicatedSender:
                    return new ReplicatedAgent(agentDescriptor.Id, agentDescriptor.AgentType);
                case AgentType.SeamlessFailover:
                    return new FailoverAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.Cluster:
                    return new ClusterAgent(agentDescriptor.Id, agentDescriptor.MachineFlags);
                case AgentType.ClusterNode:
                    return new ClusterNodeAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.EsxServer:
                    return new EsxServerAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.EsxVm:
                    return new EsxVirtualMachineAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.RecoveryPointsOnly:
                    return new RecoveryPointsOnlyAgent(agentDescriptor.Id);
                case AgentType.RecoveryPointsBackup:
                    return new RecoveryPointsBackupAgent(agentDescriptor.Id);
                case AgentType.HyperVServer:
                    return new HyperVServerAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.HyperVVm:
                    return new HyperVVirtualMachineAgent(agentDescriptor.Id, agentClient, agentDescriptor.MachineFlags);
                case AgentType.HyperVCluster:
                    return new HyperVClusterAgent(agentDescriptor.Id);
                default:
                    // Types that neither switch lists end here with no message, and any client
                    // built for them is dropped.
                    throw new NotSupportedException();
            }
        }
    }
}
