/*
 * Turns a stored history record back into a BackgroundJobInfo. It prefers the full info serialized
 * into the record and otherwise falls back to one built from the record's own columns.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Reporting
{
    public static class JobInfoRecordExtensions
    {
        /// <summary>
        /// One serializer instance is shared by every call through this static field.
        /// </summary>
        private static readonly IBackgroundJobInfoSerializer _serializer = new BackgroundJobInfoSerializer();

        /// <summary>
        /// The job info kept in the record; null for a null record. A record without a kept info
        /// gives an info built from its columns.
        /// </summary>
        public static BackgroundJobInfo ToBackgroundJobInfo(this JobInfoRecord record)
        {
            if (record == null)
            {
                return null;
            }
            BackgroundJobInfo info = null;
            // Null or empty text skips deserializing; a deserializer result of null also leads to
            // the fallback below.
            if (!string.IsNullOrEmpty(record.SerializedBackgroundJobInfo))
            {
                info = _serializer.Deserialize(record.SerializedBackgroundJobInfo);
            }
            // The fallback fills only the fields the record keeps as columns; agent ids and names,
            // the Core and the error texts are not carried into it.
            return info ?? new BackgroundJobInfo
                           {
                               Id = record.JobId,
                               JobType = record.JobTypeValue,
                               JobKind = record.JobKind,
                               Summary = record.JobSummary,
                               Status = record.JobStatus,
                               CreationTime = record.CreationTime,
                               StartTime = record.StartTime,
                               EndTime = record.EndTime,
                               TotalWork = record.TotalWork,
                               WorkUnit = record.WorkUnit
                           };
        }
    }
}
