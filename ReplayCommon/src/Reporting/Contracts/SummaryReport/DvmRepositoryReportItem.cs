/*
 * Serializable repository row for reports: id, name, compression ratio, space figures and its
 * paths.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// A repository of the core as listed in reports.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class DvmRepositoryReportItem
    {
        /// <summary>
        /// Backing field for the lazily created path collection.
        /// </summary>
        private RepositoryPathCollection _repositoryPathCollection;

        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double CompressionRatio { get; set; }

        [DataMember]
        public ulong TotalAvailable { get; set; }

        [DataMember]
        public ulong TotalCapacity { get; set; }

        [DataMember]
        public RepositoryPathCollection RepositoryPathCollection
        {
            // Created on first read, so the getter never returns null, even after deserialization
            // (which runs no constructor) left the field unset or after null was assigned.
            get { return _repositoryPathCollection ?? (_repositoryPathCollection = new RepositoryPathCollection()); }
            set { _repositoryPathCollection = value; }
        }
    }
}
