namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class AgentRecoveryPointCheckSettings
    {
    }
}
