/*
 * Maps one job of the job history to a MongoDB document. ReportingService projects these records
 * into ReportItem rows, and JobInfoRecordExtensions rebuilds a BackgroundJobInfo from them. Stored
 * elements that have no property here are ignored on read.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting
{
    /// <summary>
    /// A finished job as kept in the job history database.
    /// </summary>
    [BsonIgnoreExtraElements(true)]
    public class JobInfoRecord
    {
        /// <summary>
        /// The job id is the document's _id, so each job has at most one record.
        /// </summary>
        [BsonId]
        public Guid JobId { get; set; }

        public Guid CoreId { get; set; }

        public string CoreName { get; set; }

        public string CoreDisplayName { get; set; }

        public List<Guid> AgentIds { get; set; }

        public List<string> AgentNames { get; set; }

        /// <summary>
        /// The enum value, used when a BackgroundJobInfo is rebuilt from the columns; JobType below
        /// is the text that report rows show.
        /// </summary>
        public BackgroundJobType JobTypeValue { get; set; }

        public string JobType { get; set; }

        public BackgroundJobKind JobKind { get; set; }

        public string JobSummary { get; set; }

        public JobStatus JobStatus { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorDetails { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public ulong TotalWork { get; set; }

        public string WorkUnit { get; set; }

        /// <summary>
        /// When this holds text, ToBackgroundJobInfo deserializes it and uses it in place of the
        /// columns.
        /// </summary>
        public string SerializedBackgroundJobInfo { get; set; }
    }
}
