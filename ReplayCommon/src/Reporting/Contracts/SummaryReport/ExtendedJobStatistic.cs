using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The statistic of one type of job, with the type's readable name.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ExtendedJobStatistic : JobStatistic
    {
        [DataMember]
        public int JobTypeValue { get; set; }

        [DataMember]
        public string JobType { get; set; }
    }
}
