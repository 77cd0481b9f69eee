/*
 * Takes one scheduled repository report through its life on the started Core. The report is added
 * with a daily time two seconds ahead, replaced under the same Id with a second folder, then
 * pointed back at the first folder and deleted. After each step the test waits for a file or
 * sleeps, and the file count in each folder shows which configuration ran. DailyReport keeps the
 * Id when one is given, so AddOrUpdateEntry replaces the entry instead of adding another.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Reporting.Contracts.Parameters;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// Scheduled entries added, changed and deleted through the started Core's scheduling service: a scheduled report
    /// runs at its time, where its latest configuration says, and no more once deleted.
    /// </summary>
    public class ScheduledEntriesTests
    {
        [Fact]
        public void AnAddedScheduledReportRunsAtItsTimeAndCanBeChangedAndDeleted()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p2-scheduled-" + Guid.NewGuid().ToString("N"));
            var first = Path.Combine(folder, "first");
            var second = Path.Combine(folder, "second");
            Directory.CreateDirectory(first);
            Directory.CreateDirectory(second);
            try
            {
                StartedCore.Run(() =>
                {
                    var service = Container.Current.Resolve<IAutoReportService>();
                    var configuration = DailyReport(first);

                    service.AddOrUpdateEntry(configuration);
                    Assert.True(WaitForFile(first));

                    // Same Id, new time and folder: the updated entry must write into second,
                    // while first keeps only the one file from the earlier run.
                    configuration = DailyReport(second, configuration.Id);
                    service.AddOrUpdateEntry(configuration);
                    Assert.True(WaitForFile(second));
                    Assert.Single(Directory.GetFiles(first));

                    // The entry is re-pointed at first and deleted at once. The five-second sleep
                    // outlasts the two-second schedule, so a second file in first would mean the
                    // deleted entry still ran.
                    service.AddOrUpdateEntry(DailyReport(first, configuration.Id));
                    service.DeleteEntry(configuration.Id);
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    Assert.Single(Directory.GetFiles(first));
                    // Once deleted, the Id is unknown to the service and ForceEntry throws
                    // KeyNotFoundException.
                    Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => service.ForceEntry(configuration.Id));
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// An Id of Guid.Empty, the default, gets a new Guid. The time is DateTime.Now, local time,
        /// plus two seconds, so the daily run falls just after the call.
        /// </summary>
        private static AutoReportConfiguration DailyReport(string folder, Guid id = default(Guid))
        {
            return new AutoReportConfiguration
            {
                Id = id == Guid.Empty ? Guid.NewGuid() : id,
                ConfigurationName = "repositories",
                ScheduleConfiguration = new DailyScheduleConfiguration { Time = DateTime.Now.AddSeconds(2) },
                ReportSettings = new RepositoryReportSettings(),
                ReportFormat = ReportFormat.Csv,
                FileDestination = new LocalFileDestination { Path = folder }
            };
        }

        private static bool WaitForFile(string folder)
        {
            // Stops as soon as one file appears; otherwise it gives up after 100 tries at 200 ms
            // each, about 20 seconds.
            for (var i = 0; i < 100 && Directory.GetFiles(folder).Length == 0; i++)
            {
                Thread.Sleep(200);
            }

            // True only for exactly one file, so a repeated run into the same folder also fails
            // the check.
            return Directory.GetFiles(folder).Length == 1;
        }
    }
}
