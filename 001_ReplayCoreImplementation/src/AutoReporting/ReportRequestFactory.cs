/*
 * Builds a report document request from a scheduled report configuration, copying its report
 * settings and format and working out the time window. The window ends today in UTC at the
 * schedule's time of day. It starts at the last end time held in the register when one exists;
 * otherwise it starts one day, seven days or one month before the end, depending on the schedule
 * kind.
 */
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Globalization;

namespace Replay.Core.Implementation.AutoReporting
{
    public class ReportRequestFactory : IReportRequestFactory
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAutoReportRegister _autoReportRegister;

        public ReportRequestFactory(IAutoReportRegister autoReportRegister)
        {
            _autoReportRegister = autoReportRegister;
        }

        public ReportDocumentRequest CreateReportDocumentRequest(AutoReportConfiguration autoReportConfiguration)
        {
            var reportDocumentRequest = new ReportDocumentRequest
            {
                ReportSettings = autoReportConfiguration.ReportSettings,
                DocumentFormat = autoReportConfiguration.ReportFormat
            };

            SetRequestTimeInterval(reportDocumentRequest, autoReportConfiguration);

            return reportDocumentRequest;
        }

        private void SetRequestTimeInterval(ReportDataRequest reportDataRequest, SchedulingConfiguration autoReportConfiguration)
        {
            var scheduleConfiguration = autoReportConfiguration.ScheduleConfiguration;
            // Only the time-of-day part of the schedule time is used, added to today's UTC
            // midnight; a schedule time of 02:30 gives an end of today at 02:30 UTC, whether that
            // moment is already past or still ahead.
            reportDataRequest.EndTime = DateTime.UtcNow.Date.Add(scheduleConfiguration.Time.TimeOfDay);

            DateTime reportStart = _autoReportRegister.ReadLastReportEndTime(autoReportConfiguration.Id);

            // DateTime.MinValue is read as no record; a stored end time becomes the start whatever
            // the schedule kind, so the fallback spans below apply only when there is no record.
            if (reportStart != DateTime.MinValue)
            {
                reportDataRequest.StartTime = reportStart;
            }
            else
            {
                if (scheduleConfiguration is DailyScheduleConfiguration)
                {
                    reportDataRequest.StartTime = reportDataRequest.EndTime.AddDays(-1);
                }
                else if (scheduleConfiguration is WeeklyScheduleConfiguration)
                {
                    reportDataRequest.StartTime = reportDataRequest.EndTime.AddDays(-7);
                }
                else if (scheduleConfiguration is MonthlyScheduleConfiguration)
                {
                    // AddMonths clamps to the last valid day, so an end on the 31st after a 30-day
                    // month starts on the 30th.
                    reportDataRequest.StartTime = reportDataRequest.EndTime.AddMonths(-1);
                }
                else
                {
                    throw OnUnsupportedConfigurationType(scheduleConfiguration);
                }
            }
        }

        /// <summary>
        /// Logs the failure and returns the exception for the caller to throw; the message puts a
        /// line break before the type name.
        /// </summary>
        private static ArgumentException OnUnsupportedConfigurationType(ScheduleConfiguration scheduleConfiguration)
        {
            string message = SafeFormatter.Format(CultureInfo.InvariantCulture, "Unsupported schedule configuration type: '{0}{1}'", Environment.NewLine, scheduleConfiguration.GetType());
            Logger.Error("Unsupported schedule configuration type: '{0}{1}'", Environment.NewLine, scheduleConfiguration.GetType());
            return new ArgumentException(message);
        }
    }
}
