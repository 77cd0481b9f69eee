using System;

namespace Replay.Core.Implementation.AutoReporting
{
    /// <summary>
    /// Represents methods for reading and writing information about auto reports.
    /// </summary>
    public interface IAutoReportRegister
    {
        /// <summary>
        /// Writes the last report end time.
        /// </summary>
        /// <param name="autoReportId">The auto report Id.</param>
        /// <param name="reportEndTime">The report end time.</param>
        void WriteLastReportEndTime(Guid autoReportId, DateTime reportEndTime);

        /// <summary>
        /// Reads the last report end time.
        /// </summary>
        /// <param name="autoReportId">The auto report Id.</param>
        /// <returns>The last report end time.</returns>
        DateTime ReadLastReportEndTime(Guid autoReportId);

        /// <summary>
        /// Deletes the report record.
        /// </summary>
        /// <param name="autoReportId">The auto report Id.</param>
        void DeleteReportRecord(Guid autoReportId);
    }
}
