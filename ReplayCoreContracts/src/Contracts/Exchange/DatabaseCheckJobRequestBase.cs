/*
 * Fields that the checksum and mountability check requests share: the recovery point, and whether
 * the check comes from a nightly job.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Exchange
{
    [DataContract(Name = "databaseCheckJobRequestBase", Namespace = "http://replay.com/backgroundjobs")]
    public abstract class DatabaseCheckJobRequestBase : BackgroundJobRequest
    {
        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        /// <summary>
        /// Together with IsNightlyJob, this ties the check to a nightly job run.
        /// </summary>
        [DataMember(Name = "nightlyJobTransactionId")]
        public Guid NightlyJobTransactionId { get; set; }

        [DataMember(Name = "isNightlyJob")]
        public bool IsNightlyJob { get; set; }
    }
}
