using System;
using System.Linq;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Tests.P3;
using Replay.Core.Tests.P6;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P7
{
    /// <summary>
    /// The check with checksums of an archive in a container of an Azure or an Amazon S3 account (on the storage services'
    /// replacements of this machine), started through the Core's archive service as a caller starts it.
    /// </summary>
    public class CloudArchiveChecksumTests
    {
        [Theory]
        [InlineData(CloudType.Azure)]
        [InlineData(CloudType.AmazonCloud)]
        public void TheCheckWithChecksumsReadsTheRecordsOfACloudArchive(CloudType cloudType)
        {
            StartedCloudStorage.Run(() => DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var cloud = Container.Current.Resolve<ICloudService>();
                var accountId = cloud.AddConfigurationAccount(cloudType == CloudType.Azure ? StartedCloudStorage.AzureAccount() : StartedCloudStorage.AmazonAccount());
                var archive = cloudType == CloudType.Azure
                    ? new CloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" }
                    : new AmazonCloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" };
                CheckBackupJobTests.ArchiveAMachine(repository, archive);
                Func<JobStatus> check = () => DvmRepositoryCreationTests.Wait(Container.Current.Resolve<IBackgroundJobsProvider>().FindById(Container.Current.Resolve<IBackupService>().StartCheckBackup(
                    new CheckBackupJobRequest { Location = archive, CheckBackupTargets = CheckBackupTargets.Checksum }))).Status;

                Assert.Equal(JobStatus.Succeeded, check());

                var dataFile = cloud.ListAllItems(new CloudLocation { AccountId = accountId, ContainerName = "archives" }).Single(item => item.Name.EndsWith(".data", StringComparison.Ordinal));
                cloud.DeleteFile(new CloudLocation { AccountId = accountId, ContainerName = "archives", Path = dataFile.Path });

                Assert.Equal(JobStatus.Failed, check());
            }));
        }
    }
}
