/*
 * Holds one core's summary: its identity, report period, repositories and per-machine rows. The
 * full constructor sets only the repository, machine, key and version data. CoreId, the names and
 * the times keep their defaults until they are assigned through the setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The data of a summary report of the core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class SummaryReportItem
    {
        public SummaryReportItem()
        {
        }

        public SummaryReportItem(RepositoryReport repositoryReport, IEnumerable<AgentReportItem> agentReports, string groupKey, bool isLegacyKey, Version coreVersion)
        {
            // Stored as given and may be null, in which case the builder's AddRepositories writes
            // neither repository table.
            RepositoryReport = repositoryReport;
            // Copies the sequence into a new collection, and null becomes an empty one. The
            // parameterless constructor leaves AgentReports null, which the builder also treats as
            // empty.
            AgentReports = new AgentReportCollection(agentReports ?? new AgentReportItem[0]);
            GroupKey = groupKey;
            IsLegacyKey = isLegacyKey;
            CoreVersion = coreVersion;
        }

        [DataMember]
        public Guid CoreId { get; set; }

        [DataMember]
        public string CoreHostName { get; set; }

        [DataMember]
        public string CoreDisplayName { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public RepositoryReport RepositoryReport { get; set; }

        [DataMember]
        public AgentReportCollection AgentReports { get; set; }

        [DataMember]
        public string GroupKey { get; set; }

        [DataMember]
        public bool IsLegacyKey { get; set; }

        /// <summary>
        /// When null, the builder prints an empty "Core version" line.
        /// </summary>
        [DataMember]
        public Version CoreVersion { get; set; }
    }
}
