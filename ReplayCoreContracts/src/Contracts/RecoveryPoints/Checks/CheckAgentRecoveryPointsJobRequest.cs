namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to check recovery points of an agent.
    /// </summary>
    [DataContract]
    public class CheckAgentRecoveryPointsJobRequest : BackgroundJobRequest
    {
        public CheckAgentRecoveryPointsJobRequest()
        {
            VolumeImagesIds = new VolumeImageIdsCollection();
        }

        [DataMember]
        public RecoveryPointsCheckTargets Targets { get; set; }

        /// <summary>
        /// Gets or sets the volume images to check.
        /// </summary>
        [DataMember]
        public VolumeImageIdsCollection VolumeImagesIds { get; set; }

        /// <summary>
        /// Gets or sets the nightly job the check runs as a part of; empty for a check asked for by the user.
        /// </summary>
        [DataMember]
        public Guid NightlyJobTransactionId { get; set; }

        public bool IsNightlyJob
        {
            get { return NightlyJobTransactionId != Guid.Empty; }
        }
    }
}
