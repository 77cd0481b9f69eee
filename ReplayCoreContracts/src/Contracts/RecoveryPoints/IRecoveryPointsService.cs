namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    public interface IRecoveryPointsService
    {
    }
}
