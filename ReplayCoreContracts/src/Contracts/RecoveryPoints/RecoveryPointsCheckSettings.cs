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
        /// The settings a Core has before any are written: the checks read these counts as the parallelism of their
        /// loops, which must be at least one.
        /// </summary>
        public RecoveryPointsCheckSettings()
        {
            MaxParallelStreamsForReadCheck = 4;
            MaxParallelStreamsForCheckDiskCheck = 1;
            CheckDiskCheckHostTimeout = TimeSpan.FromHours(1);
        }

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
