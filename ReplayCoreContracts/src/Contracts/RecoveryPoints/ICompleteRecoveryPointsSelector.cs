namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.Agents;

    /// <summary>
    /// Chooses the recovery points that hold every volume of their protection group, for the application checks.
    /// </summary>
    public interface ICompleteRecoveryPointsSelector
    {
        IDictionary<string, IRecoveryPoint> GetCompleteRecoveryPointsByProtectionGroups(Guid agentId);

        IEnumerable<IProtectedAgent> GetAgentsSuitableForAttachability(Func<IAgent, bool> additionalCondition = null);

        IEnumerable<IProtectedAgent> GetAgentsSuitableForOracleIntegrityCheck(Func<IAgent, bool> additionalCondition = null);

        bool HasRecoveryPointForOracleIntegrityCheck(IAgent agent);

        bool HasRecoveryPointForAttachability(IAgent agent);
    }
}
