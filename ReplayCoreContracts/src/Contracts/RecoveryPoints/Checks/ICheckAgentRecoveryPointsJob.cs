namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;

    public interface ICheckAgentRecoveryPointsJob
    {
    }
}
