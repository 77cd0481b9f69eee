namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    public class AgentRecoveryPointsDeletedEventArgs : EventArgs
    {
    }
}
