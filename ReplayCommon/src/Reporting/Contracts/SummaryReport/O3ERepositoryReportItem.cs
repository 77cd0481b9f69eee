/*
 * One row of the repository servers table. The builder prints Name, Server, Size, FreeSpace and
 * CompressionRatio, while RepositoryId travels in the data but is never printed.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// A repository on a repository server as listed in reports.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class O3ERepositoryReportItem
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Server { get; set; }

        /// <summary>
        /// Unsigned, so it can't hold a negative value; the builder prints the raw number with no
        /// unit conversion.
        /// </summary>
        [DataMember]
        public ulong FreeSpace { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public double CompressionRatio { get; set; }
    }
}
