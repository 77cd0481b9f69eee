namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.NightlyJobs;

    /// <summary>
    /// The Core-wide settings of the rollup: the default retention policy.
    /// </summary>
    [DataContract]
    public class RollupServiceConfiguration : NightlySettings
    {
        [DataMember]
        public RetentionPolicy Policy { get; set; }

        /// <summary>
        /// Gets or sets whether the images merged by a rollup are checked afterwards.
        /// </summary>
        [DataMember]
        public bool PerformVolumeImageVerification { get; set; }

        /// <summary>
        /// Gets or sets whether the volume images are written to the log before and after each cell is rolled up.
        /// </summary>
        [DataMember]
        public bool DumpVolumeImages { get; set; }
    }
}
