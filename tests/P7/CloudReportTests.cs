using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.AutoReporting;
using Replay.Reporting.Contracts.Parameters;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.P7
{
    /// <summary>
    /// A scheduled report whose file goes to a container of an Azure and of an Amazon S3 account, through the started Core,
    /// on the storage services' replacements of this machine.
    /// </summary>
    public class CloudReportTests
    {
        [Fact]
        public void AForcedScheduledReportIsWrittenToTheAccountsContainer()
        {
            var file = Path.GetTempFileName();
            try
            {
                StartedCloudStorage.Run(() => StartedCore.Run(() =>
                {
                    var cloud = Container.Current.Resolve<ICloudService>();
                    foreach (var account in new[] { StartedCloudStorage.AzureAccount(), StartedCloudStorage.AmazonAccount() })
                    {
                        var id = cloud.AddConfigurationAccount(account);
                        var configuration = new AutoReportConfiguration
                        {
                            Id = Guid.NewGuid(),
                            ConfigurationName = "repositories",
                            ScheduleConfiguration = new DailyScheduleConfiguration { Time = new DateTime(2000, 1, 1, 6, 0, 0), IsPaused = true },
                            ReportSettings = new RepositoryReportSettings(),
                            ReportFormat = ReportFormat.Csv,
                            FileDestination = new CloudFileDestination { AccountId = id, ContainerName = "reports", Path = "daily" }
                        };
                        Container.Current.Resolve<IConfigurationService>().OpenChildNamespace(AutoReportService.ConfigurationName)
                            .WriteSingleSetting(configuration.Id.ToString(), configuration);

                        Container.Current.Resolve<IAutoReportService>().ForceEntry(configuration.Id);

                        var report = cloud.ListAllItems(new CloudLocation { AccountId = id, ContainerName = "reports" }).Single();
                        Assert.StartsWith("daily/repositories [", report.Path);
                        Assert.EndsWith(".Csv", report.Path);
                        cloud.DownloadFile(file, new CloudLocation { AccountId = id, ContainerName = "reports", Path = report.Path }, FileLoadOption.Overwrite, CancellationToken.None, null);
                        Assert.Equal(report.Size, (ulong)new FileInfo(file).Length);
                        Assert.StartsWith("Repository report", File.ReadAllText(file));
                    }
                }));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
