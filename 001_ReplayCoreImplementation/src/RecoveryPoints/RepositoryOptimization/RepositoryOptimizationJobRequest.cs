using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    /// <summary>
    /// Asks for the optimization (volume image index rebuild) of one DVM repository.
    /// </summary>
    [DataContract(Namespace = "http://apprecovery.com/backup/api/")]
    public class RepositoryOptimizationJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// Deletes the stored plan first, so that a new plan is built for every volume image.
        /// </summary>
        [DataMember]
        public bool ForciblyRebuildPlan { get; set; }
    }
}
