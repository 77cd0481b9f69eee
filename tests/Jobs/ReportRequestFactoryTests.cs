/*
 * Tests ReportRequestFactory over an AutoReportRegister on a temp-folder ConfigurationService. The
 * factory turns a report configuration into a request with a start and end time. It takes the
 * start from the register's last end time when one was written for that configuration's Id. Only
 * the time of day of a schedule's Time is used in the expectations.
 */
using System;
using System.IO;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.AutoReporting;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class ReportRequestFactoryTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-autoreport-" + Guid.NewGuid().ToString("N"));
        private readonly AutoReportRegister _register;
        private readonly ReportRequestFactory _factory;

        public ReportRequestFactoryTests()
        {
            _register = new AutoReportRegister(new ConfigurationService(_folder));
            _factory = new ReportRequestFactory(_register);
        }

        [Fact]
        public void FirstWeeklyReportCoversTheWeekUpToTheScheduledTimeToday()
        {
            var configuration = Configuration(new WeeklyScheduleConfiguration { Time = new DateTime(2000, 1, 1, 2, 30, 0) });

            var request = _factory.CreateReportDocumentRequest(configuration);

            // With Time at 02:30, the end is today at 02:30 UTC.
            Assert.Equal(DateTime.UtcNow.Date.AddHours(2).AddMinutes(30), request.EndTime);
            // The start is exactly seven days before that end.
            Assert.Equal(request.EndTime.AddDays(-7), request.StartTime);
        }

        [Fact]
        public void NextReportStartsWhereTheLastOneEnded()
        {
            var configuration = Configuration(new DailyScheduleConfiguration { Time = new DateTime(2000, 1, 1, 6, 0, 0) });
            // Three days before today's midnight UTC.
            var lastEnd = DateTime.UtcNow.Date.AddDays(-3);
            // Stored under this configuration's Id, so only this configuration's next report
            // starts from it.
            _register.WriteLastReportEndTime(configuration.Id, lastEnd);

            var request = _factory.CreateReportDocumentRequest(configuration);

            Assert.Equal(lastEnd, request.StartTime);
        }

        [Fact]
        public void HourlyScheduleWithoutEarlierReportIsRefused()
        {
            var configuration = Configuration(new HourlyScheduleConfiguration { Time = new DateTime(2000, 1, 1, 6, 0, 0) });

            // An hourly schedule with no end time in the register is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _factory.CreateReportDocumentRequest(configuration));
        }

        private static AutoReportConfiguration Configuration(ScheduleConfiguration schedule)
        {
            // A new Id each time, so register entries never carry over between configurations.
            return new AutoReportConfiguration { Id = Guid.NewGuid(), ScheduleConfiguration = schedule };
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }
    }
}
