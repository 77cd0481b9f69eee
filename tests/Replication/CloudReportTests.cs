/*
 * Runs a scheduled report through the started Core and cloud storage, once for an Azure account
 * and once for an Amazon S3 account. Each pass registers the account with ICloudService, stores a
 * paused repository report aimed at a CloudFileDestination and forces that report entry to run. It
 * then lists the container, downloads its only item and checks the item's name, size and opening
 * text. The temporary download file is deleted in finally, whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Cloud;
using Xunit;

namespace Replay.Core.Tests.Replication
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
                        var configuration = Jobs.ReportsFromTheStartTests.StorePausedRepositoryReport(new CloudFileDestination { AccountId = id, ContainerName = "reports", Path = "daily" });

                        Container.Current.Resolve<IAutoReportService>().ForceEntry(configuration.Id);

                        // Single() fails if the container holds zero or several items, so the
                        // forced run must leave exactly one file there.
                        var report = cloud.ListAllItems(new CloudLocation { AccountId = id, ContainerName = "reports" }).Single();
                        // The destination Path "daily" becomes a folder prefix in front of the
                        // report's file name, which ends with the .Csv extension.
                        Assert.StartsWith("daily/repositories [", report.Path);
                        Assert.EndsWith(".Csv", report.Path);
                        // Overwrite is needed because GetTempFileName already created the file,
                        // and the second account's report is downloaded over the first one's.
                        cloud.DownloadFile(file, new CloudLocation { AccountId = id, ContainerName = "reports", Path = report.Path }, FileLoadOption.Overwrite, CancellationToken.None, null);
                        // The size in the listing must match the downloaded length, so the listing
                        // and the stored content agree.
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
