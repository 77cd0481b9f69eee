namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.NightlyJobs;
    using Replay.Core.Contracts.RecoveryPoints.Checks;

    /// <summary>
    /// The Core-wide settings of the checks of recovery points.
    /// </summary>
    [DataContract]
    public class RecoveryPointsCheckSettings : NightlySettings
    {
        /// <summary>
        /// Gets or sets what the nightly check looks at.
        /// </summary>
        [DataMember]
        public RecoveryPointsCheckTargets NightlyRecoveryPointsCheckTargets { get; set; }

        /// <summary>
        /// Gets or sets how many volume images a read check reads at once.
        /// </summary>
        [DataMember]
        public uint MaxParallelStreamsForReadCheck { get; set; }

        /// <summary>
        /// Gets or sets how many volumes chkdsk checks at once.
        /// </summary>
        [DataMember]
        public uint MaxParallelStreamsForCheckDiskCheck { get; set; }

        /// <summary>
        /// Gets or sets how long chkdsk may run on one volume.
        /// </summary>
        [DataMember]
        public TimeSpan CheckDiskCheckHostTimeout { get; set; }
    }
}
