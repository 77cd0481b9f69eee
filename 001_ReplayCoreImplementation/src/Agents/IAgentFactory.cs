/*
 * Creates agent objects in one of two ways: from an id with protection settings and an optional
 * certificate, or from recovery point information alone.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;

    public interface IAgentFactory
    {
        IAgent Create(Guid agentId, AgentProtectionSettings protectionSettings, X509Certificate2 certificate = null);

        IAgent Create(AgentRecoveryPointsInfo agentRecoveryPointsInfo);
    }
}
