using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The usage of one repository of a Core at one moment, as saved by the persist-core-state
    /// job; the summary report shows how it changed over the report period.
    /// </summary>
    [DataContract(Name = "nostalgiaRepositoryReportItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NostalgiaRepositoryReportItem
    {
        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        [DataMember(Name = "utcTimestamp")]
        public DateTime UtcTimestamp { get; set; }

        [DataMember(Name = "totalSize")]
        public long TotalSize { get; set; }

        [DataMember(Name = "usedSize")]
        public long UsedSize { get; set; }

        [DataMember(Name = "freeSize")]
        public long FreeSize { get; set; }
    }
}
