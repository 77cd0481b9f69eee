namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.CollectionDataContracts;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to delete all recovery points of an agent, or those in the repositories named.
    /// </summary>
    [DataContract]
    public class DeleteAllRecoveryPointsJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Gets or sets the repositories to delete the recovery points from; null or empty means all of them.
        /// </summary>
        [DataMember]
        public GuidCollection Repositories { get; set; }
    }
}
