using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The data of a summary report over several cores.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class NostalgiaReportItem : SummaryReportItem
    {
        public NostalgiaReportItem()
        {
        }

        public NostalgiaReportItem(RepositoryReport repositoryReport, IEnumerable<AgentReportItem> agentReports,
            IDictionary<Guid, JobStatistic> backupMonitoringJobs, object repositoryUsage, string groupKey, bool isLegacyKey, Version coreVersion)
            : base(repositoryReport, agentReports, groupKey, isLegacyKey, coreVersion)
        {
            BackupMonitoringJobs = backupMonitoringJobs != null ? new Dictionary<Guid, JobStatistic>(backupMonitoringJobs) : new Dictionary<Guid, JobStatistic>();
            RepositoryUsage = repositoryUsage;
        }

        /// <summary>
        /// Backup monitoring and master configuration jobs per machine.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, JobStatistic> BackupMonitoringJobs { get; set; }

        /// <summary>
        /// The storage usage of the cores over the period, as read from the saved core states.
        /// </summary>
        [IgnoreDataMember]
        public object RepositoryUsage { get; set; }
    }
}
