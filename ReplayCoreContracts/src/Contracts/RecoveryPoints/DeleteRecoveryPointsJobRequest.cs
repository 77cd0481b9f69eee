namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to delete a recovery point together with the recovery points that depend on it.
    /// </summary>
    [DataContract]
    public class DeleteRecoveryPointsJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public string RecoveryPointId { get; set; }

        /// <summary>
        /// Gets or sets whether only base and orphaned images start the chains to delete.
        /// </summary>
        [DataMember]
        public bool SkipIncremental { get; set; }
    }
}
