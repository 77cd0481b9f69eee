/*
 * Runs the seed job calls of the cloud service against an Amazon account added to the running
 * Core. The app setting that points the import/export provider at its jobs folder is swapped to a
 * fresh temp folder, then restored and the folder deleted whatever the outcome. Inside the Core it
 * creates an import and an export job, lists them, rewrites one and cancels the other. It then
 * reads the list again to see both changes, and checks the error code returned for an unknown job.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Amazon.ImportExport;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AmazonSeeding;
using Replay.Core.Contracts.Cloud;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// Seed jobs of an Amazon account through the started Core: the request is checked by the Core, then the call goes to
    /// Amazon's import/export service, whose stand-in keeps its jobs in a folder of the test's own.
    /// </summary>
    public class AmazonSeedJobsTests
    {
        [Fact]
        public void SeedJobsAreCreatedListedUpdatedAndCancelledByTheImportExportService()
        {
            // The folder name is unique on each run, so jobs from another run or test never show
            // up in the listings.
            var folder = Path.Combine(Path.GetTempPath(), "p7-seed-jobs-" + Guid.NewGuid().ToString("N"));
            // The current value is kept here so the finally block can put it back even if the Core
            // or an assert throws.
            var setting = ConfigurationManager.AppSettings[AmazonCloudProvider.ImportExportJobsFolderSettingName];
            StartedCore.SetAppSetting(AmazonCloudProvider.ImportExportJobsFolderSettingName, folder);
            try
            {
                StartedCore.Run(() =>
                {
                    var cloud = Container.Current.Resolve<ICloudService>();
                    var accountId = cloud.AddConfigurationAccount(new CloudAccount
                    {
                        DisplayName = "seeding",
                        CloudType = CloudType.AmazonCloud,
                        Credentials = new AmazonCredentials { AccessKey = "AKIAEXAMPLE", SecretKey = "secret" }
                    });
                    // Taken before any job exists; each creation date must lie between this and
                    // the time of the assert.
                    var before = DateTime.UtcNow;

                    // An import request with no bucket is refused with ArgumentException, and the
                    // later single-job lookups show that it adds no job.
                    Assert.Throws<ArgumentException>(() => cloud.CreateJob(new AmazonSeedJobRequest { AccountId = accountId, Request = new ImportJobRequest() }));
                    cloud.CreateJob(new AmazonSeedJobRequest { AccountId = accountId, Request = new ImportJobRequest { Bucket = "seed-in" } });
                    cloud.CreateJob(new AmazonSeedJobRequest { AccountId = accountId, Request = Export("seed-out") });
                    // Single fails if the refused request had left a job behind or a second import
                    // showed up, so each list must hold exactly these two jobs.
                    var import = cloud.SeedJobList(accountId).Single(job => job.JobType == "Import");
                    var export = cloud.SeedJobList(accountId).Single(job => job.JobType == "Export");

                    Assert.NotEqual(import.JobId, export.JobId);
                    Assert.All(new[] { import, export }, job => Assert.Equal("Pending", job.Status));
                    Assert.All(new[] { import, export }, job => Assert.InRange(job.CreationDate, before, DateTime.UtcNow));

                    // Updating with an export request turns the import job into an export job
                    // under the same id, which the combined type and status text below checks.
                    cloud.UpdateJob(import.JobId, new AmazonSeedJobRequest { AccountId = accountId, Request = Export("seed-in") });
                    cloud.CancelJob(accountId, export.JobId);

                    // Keyed by job id, because after the update both jobs have the type "Export"
                    // and can no longer be told apart by type.
                    var jobs = cloud.SeedJobList(accountId).ToDictionary(job => job.JobId);
                    Assert.Equal("Export Pending", jobs[import.JobId].JobType + " " + jobs[import.JobId].Status);
                    Assert.Equal("Export Canceled", jobs[export.JobId].JobType + " " + jobs[export.JobId].Status);
                    // An unknown id comes back as the service's own exception carrying the code
                    // "InvalidJobId", not as a general .NET exception.
                    Assert.Equal("InvalidJobId", Assert.Throws<AmazonImportExportException>(() => cloud.CancelJob(accountId, "NOSUCHJOB")).ErrorCode);
                });
            }
            finally
            {
                // Restores the setting saved before the test; the folder only exists if the
                // provider created it, hence the check before deleting.
                StartedCore.SetAppSetting(AmazonCloudProvider.ImportExportJobsFolderSettingName, setting);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        private static ExportJobRequest Export(string bucket)
        {
            return new ExportJobRequest { Options = new ExportJobOptions { ExportBucket = bucket } };
        }
    }
}
