/*
 * Every check runs inside StartedCore.Run and takes its services from Container.Current, so the
 * report builder, group service, settings service and scheduled-report service are the ones the
 * started Core wired up. Three tests ask IReportBuilder for documents directly and then inspect
 * the HTML bytes or the thrown ReportingException. Two tests store a paused daily repository
 * report through StorePausedRepositoryReport and then force or resume it through
 * IAutoReportService. The helper and the resume assertion both go through Entries(), the
 * configuration child namespace named by AutoReportService.ConfigurationName, keyed by each
 * configuration's Id as a string.
 */
using System;
using System.IO;
using System.Text;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.AutoReporting;
using Replay.Core.Implementation.Reporting;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// Reports as the started Core builds them: the command of the report kind, its data from the Core's services,
    /// the document in the configured layout; and the scheduled reports that deliver them.
    /// </summary>
    public class ReportsFromTheStartTests
    {
        [Fact]
        public void TheRepositoryReportIsAnHtmlDocument()
        {
            StartedCore.Run(() =>
            {
                // The request carries no StartTime or EndTime, unlike the summary requests below;
                // only the settings kind and the format are set.
                var document = Container.Current.Resolve<IReportBuilder>().CreateReport(new ReportDocumentRequest
                {
                    ReportSettings = new RepositoryReportSettings(),
                    DocumentFormat = ReportFormat.Html
                });

                Assert.Equal(ReportDocumentFormat.Html, document.Format);
                // Content is raw bytes, so it is decoded as UTF-8 before the heading is searched
                // for.
                Assert.Contains("<h1>Repository report</h1>", Encoding.UTF8.GetString(document.Content));
            });
        }

        [Fact]
        public void TheSummaryReportFailsWhileTheDatabaseCantBeReached()
        {
            StartedCore.Run(() =>
            {
                var builder = Container.Current.Resolve<IReportBuilder>();
                var request = new ReportDocumentRequest
                {
                    ReportSettings = new SummaryReportSettings(),
                    DocumentFormat = ReportFormat.Html,
                    StartTime = DateTime.UtcNow.AddDays(-1),
                    EndTime = DateTime.UtcNow
                };

                // The Core here is started without connecting a database, unlike
                // StartedCoreWithDatabase, so building the summary must throw a ReportingException
                // whose message names the report.
                var exception = Assert.Throws<ReportingException>(() => builder.CreateReport(request));
                Assert.Contains("summary report", exception.Message);
            });
        }

        [Fact]
        public void TheJobSummaryReportOfAGroupWithoutMachinesNamesTheCore()
        {
            StartedCore.Run(() =>
            {
                // A new backup group with a fresh id and no machines added; its Id is the only
                // label the job summary is filtered by.
                var group = Container.Current.Resolve<IAgentsGroupsService>().AddBackupGroup(Guid.NewGuid(), "empty");
                var settings = new JobSummaryReportSettings();
                settings.LabelIds.Add(group.Id);

                var document = Container.Current.Resolve<IReportBuilder>().CreateReport(new ReportDocumentRequest
                {
                    ReportSettings = settings,
                    DocumentFormat = ReportFormat.Html,
                    StartTime = DateTime.UtcNow.AddDays(-1),
                    EndTime = DateTime.UtcNow
                });

                var text = Encoding.UTF8.GetString(document.Content);
                Assert.Contains("<h1>Job summary report</h1>", text);
                // Even with no machines in the group, the report must carry the Core's display
                // name as read from the Core's own settings service.
                Assert.Contains(Container.Current.Resolve<ICoreSettingsService>().ReadConfiguration().DisplayName, text);
            });
        }

        [Fact]
        public void AForcedScheduledReportIsSavedToItsFolder()
        {
            // A folder name unique to each run, so Assert.Single below can only see what this run
            // wrote; the folder is not created here.
            var folder = Path.Combine(Path.GetTempPath(), "p2-reports-" + Guid.NewGuid().ToString("N"));
            try
            {
                StartedCore.Run(() =>
                {
                    var configuration = StorePausedRepositoryReport(new LocalFileDestination { Path = folder });

                    // Forcing runs the entry although its schedule is paused, and the asserts
                    // right after it expect the file to exist once ForceEntry returns.
                    Container.Current.Resolve<IAutoReportService>().ForceEntry(configuration.Id);

                    var file = Assert.Single(Directory.GetFiles(folder));
                    // The file name starts with the configuration name followed by " [", and it
                    // ends with the format name exactly as written, ".Csv".
                    Assert.StartsWith("repositories [", Path.GetFileName(file));
                    Assert.EndsWith(".Csv", file);
                });
            }
            finally
            {
                // Deleted only if it exists, since a run that fails early may never create it.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void AResumedScheduledReportIsKeptUnpaused()
        {
            StartedCore.Run(() =>
            {
                var configuration = StorePausedRepositoryReport(new LocalFileDestination { Path = Path.GetTempPath() });

                Container.Current.Resolve<IAutoReportService>().ResumeEntry(configuration.Id);

                // The value is read back from the stored setting rather than from the service, so
                // what is checked is that ResumeEntry wrote IsPaused false into the configuration
                // namespace.
                Assert.False(Entries().ReadSingleSetting<AutoReportConfiguration>(configuration.Id.ToString()).ScheduleConfiguration.IsPaused);
            });
        }

        /// <summary>
        /// Writes a daily CSV repository report to the given destination with IsPaused true, so its
        /// schedule alone does not start it. The configuration is returned so the caller can force
        /// or resume it by Id.
        /// </summary>
        internal static AutoReportConfiguration StorePausedRepositoryReport(FileDestination destination)
        {
            var configuration = new AutoReportConfiguration
            {
                Id = Guid.NewGuid(),
                ConfigurationName = "repositories",
                ScheduleConfiguration = new DailyScheduleConfiguration { Time = new DateTime(2000, 1, 1, 6, 0, 0), IsPaused = true },
                ReportSettings = new RepositoryReportSettings(),
                ReportFormat = ReportFormat.Csv,
                FileDestination = destination
            };
            Entries().WriteSingleSetting(configuration.Id.ToString(), configuration);
            return configuration;
        }

        private static IConfigurationService Entries()
        {
            return Container.Current.Resolve<IConfigurationService>().OpenChildNamespace(AutoReportService.ConfigurationName);
        }
    }
}
