/*
 * Drives the cloud service of the running Core against the local Azure and Amazon S3 storage
 * services, using one account of each in turn. For each account it verifies the connection and
 * adds the account. It then uploads a folder of two files as a job and one file directly, and
 * downloads them back both ways. Listings, sizes, job progress and file contents are checked, and
 * a deletion must leave one file. A second test shows that each service rejects a wrong key with
 * HTTP 403.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Amazon.S3;
using Microsoft.Azure.Storage;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// The containers and files of an Azure and of an Amazon S3 account, through the started Core, on the storage services'
    /// replacements of this machine.
    /// </summary>
    public class CloudAccountStorageTests
    {
        [Fact]
        public void AnAccountsFilesAreUploadedListedDownloadedAndDeletedInItsContainers()
        {
            // One temp folder holds the upload source under "up" and one download folder per
            // account, named after the account's display name.
            var folder = Path.Combine(Path.GetTempPath(), "p7-cloud-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "up"));
            File.WriteAllText(Path.Combine(folder, "up", "a.txt"), "alpha");
            // "alpha" is 5 bytes and "beta, the second" is 16, which gives the sizes and the total
            // checked below.
            File.WriteAllText(Path.Combine(folder, "up", "b.txt"), "beta, the second");
            try
            {
                StartedCloudStorage.Run(() => StartedCore.Run(() =>
                {
                    var cloud = Container.Current.Resolve<ICloudService>();
                    foreach (var account in new[] { StartedCloudStorage.AzureAccount(), StartedCloudStorage.AmazonAccount() })
                    {
                        // The connection is verified before the account is added, so a failure
                        // here comes from the storage service and not from the saved
                        // configuration.
                        cloud.VerifyConnect(account);
                        var id = cloud.AddConfigurationAccount(account);
                        var first = new CloudLocation { AccountId = id, CloudType = account.CloudType, ContainerName = "first", Path = "up" };
                        var second = new CloudLocation { AccountId = id, CloudType = account.CloudType, ContainerName = "second", Path = "copies" };
                        var down = Path.Combine(folder, account.DisplayName);

                        // The folder goes through the Core's background job, while the direct
                        // calls below use the cloud service at once without a job.
                        var upload = DvmRepositoryCreationTests.RunJob(new UploadToCloudJobRequest { SourcePath = Path.Combine(folder, "up"), Location = first });
                        cloud.UploadFile(Path.Combine(folder, "up", "b.txt"), second, FileLoadOption.Overwrite, CancellationToken.None, null);
                        var download = DvmRepositoryCreationTests.RunJob(new DownloadFromCloudJobRequest { TargetPath = down, Location = first });
                        // This location has no cloud type set, unlike the two above; it reads the
                        // copy of b.txt written into the second container under "copies".
                        cloud.DownloadFile(Path.Combine(down, "copy.txt"), new CloudLocation { AccountId = id, ContainerName = "second", Path = "copies/b.txt" }, FileLoadOption.Overwrite, CancellationToken.None, null);

                        Assert.Equal(JobStatus.Succeeded, upload.Status);
                        // 21 = 5 + 16, the byte count of both files, and a finished job has its
                        // progress equal to its total work.
                        Assert.Equal(21UL, upload.TotalWork);
                        Assert.Equal(upload.TotalWork, upload.Progress);
                        Assert.Equal(JobStatus.Succeeded, download.Status);
                        Assert.Equal(download.TotalWork, download.Progress);
                        // Both containers were created by the writes above; the names are sorted
                        // so the order of the listing does not matter.
                        Assert.Equal(new[] { "first", "second" }, cloud.ListContainers(id).Select(item => item.Name).OrderBy(name => name));
                        // Paths keep the "up/" prefix of the source folder name, and each size is
                        // the file's byte count.
                        Assert.Equal(new[] { "up/a.txt:5", "up/b.txt:16" }, cloud.ListFiles(first).Select(item => item.Path + ":" + item.Size).OrderBy(item => item));
                        Assert.Equal("alpha", File.ReadAllText(Path.Combine(down, "a.txt")));
                        Assert.Equal("beta, the second", File.ReadAllText(Path.Combine(down, "b.txt")));
                        Assert.Equal("beta, the second", File.ReadAllText(Path.Combine(down, "copy.txt")));

                        cloud.DeleteFile(new CloudLocation { AccountId = id, ContainerName = "first", Path = "up/b.txt" });

                        // After the delete only a.txt is left in the first container.
                        Assert.Equal("a.txt", cloud.ListFiles(first).Single().Name);
                    }
                }));
            }
            finally
            {
                // The folder is created before the try, so it always exists here.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnAccountWithAWrongKeyIsRefusedByItsStorage()
        {
            StartedCloudStorage.Run(() => StartedCore.Run(() =>
            {
                var cloud = Container.Current.Resolve<ICloudService>();

                // 64 zero bytes form a well-formed Base64 key that the account does not have, so
                // Azure answers with a StorageException.
                var azure = Assert.Throws<StorageException>(() => cloud.VerifyConnect(StartedCloudStorage.AzureAccount(Convert.ToBase64String(new byte[64]))));
                var amazon = Assert.Throws<AmazonS3Exception>(() => cloud.VerifyConnect(StartedCloudStorage.AmazonAccount("AKIAUNKNOWN")));

                // Azure reports the status as an int and Amazon as an HttpStatusCode, so both are
                // compared to 403.
                Assert.Equal((int)HttpStatusCode.Forbidden, azure.RequestInformation.HttpStatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, amazon.StatusCode);
            }));
        }
    }
}
