using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Contracts.Agents.Configuration
{
    public interface IAgentConfigurationController
    {
        IAgentProtectionConfigurator OfProtection { get; }
        IAgentTransferConfigurator OfTransfer { get; }
        IConfigurator<AgentProtectionSettings> ProtectionSettings { get; }
        IConfigurator<AgentRetentionPolicy> RetentionPolicy { get; }
        IConfigurator<AgentRecoveryPointsInfoSettings> RecoveryPointsInfo { get; }
    }
}
