using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [DataContract(Name = "nightlyJobsStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobsStatus
    {
        /// <summary>
        /// The id of the last run of the nightly jobs.
        /// </summary>
        [DataMember(Name = "transactionId")]
        public Guid TransactionId { get; set; }
    }
}
