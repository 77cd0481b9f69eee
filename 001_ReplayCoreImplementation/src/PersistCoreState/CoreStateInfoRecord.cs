/*
 * Stores one repository's total, used and free sizes for a Core at a UTC moment as a MongoDB
 * document and converts it to a report item. Stored fields that the class lacks are ignored on
 * load, so such documents still deserialize.
 */
namespace Replay.Core.Implementation.PersistCoreState
{
    using System;
    using MongoDB.Bson.Serialization.Attributes;
    using Replay.Core.Contracts.PersistCoreState;
    using Replay.Reporting.Contracts.SummaryReport;

    /// <summary>
    /// One saved piece of Core state: the usage of one repository of one Core at one moment.
    /// </summary>
    [BsonIgnoreExtraElements(true)]
    public class CoreStateInfoRecord
    {
        /// <summary>
        /// Maps to the document's _id key.
        /// </summary>
        [BsonId]
        public Guid Id { get; set; }

        public Guid CoreId { get; set; }

        public DateTime UtcTimestamp { get; set; }

        public PersistCoreStateDataKinds DataKind { get; set; }

        public Guid RepositoryId { get; set; }

        public string RepositoryName { get; set; }

        public long TotalSize { get; set; }

        public long UsedSize { get; set; }

        public long FreeSize { get; set; }

        /// <summary>
        /// Copies the Core and repository ids, the name, the timestamp and the three sizes. Id and
        /// DataKind are not carried into the report item.
        /// </summary>
        public NostalgiaRepositoryReportItem ToNostalgiaReportItem()
        {
            return new NostalgiaRepositoryReportItem
            {
                CoreId = CoreId,
                RepositoryId = RepositoryId,
                RepositoryName = RepositoryName,
                UtcTimestamp = UtcTimestamp,
                TotalSize = TotalSize,
                UsedSize = UsedSize,
                FreeSize = FreeSize
            };
        }
    }
}
