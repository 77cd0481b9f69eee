namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class AgentRecoveryPointsInfo
    {
    }
}
