/*
 * Serializable per-agent row of a summary report: identity, version, protected volumes, space
 * totals, change-rate statistics, job statistic and encryption key id.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The protection of one machine over the period of a summary report.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class AgentReportItem
    {
        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public Version AgentVersion { get; set; }

        /// <summary>
        /// Volumes appear twice, as a single string here and as a list in ProtectedVolumesList;
        /// nothing here keeps the two in step.
        /// </summary>
        [DataMember]
        public string ProtectedVolumes { get; set; }

        [DataMember]
        public Replay.Common.Contracts.CollectionDataContracts.StringCollection ProtectedVolumesList { get; set; }

        /// <summary>
        /// Unsigned, so space totals cannot be negative.
        /// </summary>
        [DataMember]
        public ulong TotalProtectedSpace { get; set; }

        [DataMember]
        public ulong TotalProtectedSpaceInDatePeriod { get; set; }

        [DataMember]
        public double MeanChangeRate { get; set; }

        [DataMember]
        public double MedianChangeRate { get; set; }

        [DataMember]
        public JobStatistic JobsStatistic { get; set; }

        [DataMember]
        public string EncryptionKeyId { get; set; }
    }
}
