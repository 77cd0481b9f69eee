/*
 * Counts the jobs that ended in each final status. The three counts are serialized, while
 * TotalJobsCount is summed on every read and stays out of the data contract.
 */
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// How many jobs ended in each final status.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class JobStatistic
    {
        [DataMember]
        public long SucceededJobsCount { get; set; }

        [DataMember]
        public long FailedJobsCount { get; set; }

        [DataMember]
        public long CanceledJobsCount { get; set; }

        public long TotalJobsCount
        {
            // Plain long addition in the default unchecked context, so a sum past long.MaxValue
            // wraps instead of throwing.
            get { return SucceededJobsCount + FailedJobsCount + CanceledJobsCount; }
        }
    }
}
