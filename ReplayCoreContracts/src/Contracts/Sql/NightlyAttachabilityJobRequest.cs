using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// Checks the attachability of the last recovery point of each machine given.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class NightlyAttachabilityJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The run of the nightly jobs that started the job; empty when it was started on demand.
        /// </summary>
        [DataMember]
        public Guid NightlyJobTransactionId { get; set; }

        /// <summary>
        /// How many machines are checked at once; 0 leaves it to the job.
        /// </summary>
        [DataMember]
        public int SimultaneousJobsCount { get; set; }

        public bool IsNightlyJob
        {
            get { return NightlyJobTransactionId != Guid.Empty; }
        }
    }
}
