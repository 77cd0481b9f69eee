namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.NightlyJobs;

    /// <summary>
    /// The settings of the nightly check of the recovery points of one machine.
    /// </summary>
    [DataContract]
    public class AgentRecoveryPointCheckSettings : NightlySettings
    {
        [DataMember]
        public RecoveryPointsCheckTargets NightlyRecoveryPointsCheckTargets { get; set; }
    }
}
