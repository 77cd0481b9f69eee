/*
 * Builds an archive of two machines' recovery points in a container of the local Azure or Amazon
 * S3 storage, using the Core's backup service, and then uses it in two ways. One test checks the
 * archive with and without checksums and restores it into a second repository. It then shows that
 * deleting a data file breaks the checksum check and deleting the manifest breaks the plain check.
 * The other test attaches the archive as a repository and reads the recovery points from it. Both
 * compare each machine's volume data with what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// An archive of two machines' recovery points written through the started Core's archive service to a container of an Azure
    /// or an Amazon S3 account (on the storage services' replacements of this machine): checked there (with checksums too) and imported into another
    /// repository, or attached, as a caller of the Core's services does it.
    /// </summary>
    public class CloudArchiveTests
    {
        /// <summary>
        /// The size of the blocks in the test data; each machine gets four blocks, each filled with
        /// one byte value.
        /// </summary>
        private const int BlockSize = 8192;

        [Theory]
        [InlineData(CloudType.Azure)]
        [InlineData(CloudType.AmazonCloud)]
        public void AnArchiveInACloudContainerIsCheckedAndImportedBackWithItsData(CloudType cloudType)
        {
            var folder = Path.Combine(Path.GetTempPath(), "p7-cloud-archive-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The V5VmMigrationsSupport version is used for this test; the attach test uses
                // version One.
                WithCloudArchive(cloudType, BackupVersion.V5VmMigrationsSupport, (archive, agentIds, data) =>
                {
                    var target = DvmRepositoryCreationTests.CreateRepository(folder, "Repository2");
                    var backup = Container.Current.Resolve<IBackupService>();
                    // A check job runs with the targets given and is waited on until it ends; the
                    // same archive is checked several times below.
                    Func<CheckBackupTargets, JobStatus> check = targets => Wait(backup.StartCheckBackup(new CheckBackupJobRequest { Location = archive, CheckBackupTargets = targets })).Status;
                    Assert.Equal(JobStatus.Succeeded, check(CheckBackupTargets.None));
                    Assert.Equal(JobStatus.Succeeded, check(CheckBackupTargets.Checksum));

                    // The machines' points are deleted from the source repository before the
                    // restore, so afterwards the only copies are the ones brought back into the
                    // target.
                    var import = new RestoreJobRequest { Location = archive, AgentIds = agentIds };
                    foreach (var agentId in agentIds)
                    {
                        ((IProlongedAction)Container.Current.Resolve<IRecoveryPointsService>().DeleteAgentRecoveryPoints(agentId)).Wait();
                        import.AgentsRepositoriesForRestore.Add(new AgentRepositoryRelationship { AgentId = agentId, RepositoryId = target.Id });
                    }

                    // StartRestore returns a job object, so its Id is passed to Wait, unlike
                    // StartBackup and StartCheckBackup, whose results are passed in directly.
                    Assert.Equal(JobStatus.Succeeded, Wait(backup.StartRestore(import).Id).Status);
                    AssertRecoveryPoints(target.Id, agentIds, data);

                    // The check with checksums reads the records through the provider: a data file deleted there fails it.
                    var cloud = Container.Current.Resolve<ICloudService>();
                    // The items are listed once, before any deletion, so both paths below come
                    // from the archive as it was written.
                    var items = cloud.ListAllItems(new CloudLocation { AccountId = archive.AccountId, ContainerName = "archives" }).ToList();
                    // A missing data file does not fail the check by itself without checksums; the
                    // checksum check reads the records and fails.
                    cloud.DeleteFile(new CloudLocation { AccountId = archive.AccountId, ContainerName = "archives", Path = items.First(item => item.Name.EndsWith(".data", StringComparison.Ordinal)).Path });
                    Assert.Equal(JobStatus.Failed, check(CheckBackupTargets.Checksum));

                    // With the manifest gone even the check without checksums fails.
                    cloud.DeleteFile(new CloudLocation { AccountId = archive.AccountId, ContainerName = "archives", Path = items.Single(item => item.Name == "backup.manifest").Path });
                    Assert.Equal(JobStatus.Failed, check(CheckBackupTargets.None));
                });
            }
            finally
            {
                // The target repository folder is only created inside the callback, so it may not
                // exist if the test failed earlier.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Theory]
        [InlineData(CloudType.Azure)]
        [InlineData(CloudType.AmazonCloud)]
        public void AnArchiveInACloudContainerIsAttachedWithTheRecoveryPointsOfItsMachines(CloudType cloudType)
        {
            WithCloudArchive(cloudType, BackupVersion.One, (archive, agentIds, data) =>
            {
                // A repository created with the archive as its only location is the archive
                // attached to the Core; maintenance is waited on so its status and machines are
                // known.
                Container.Current.Resolve<IBackupRepositoryService>().Create(new BackupRepositoryConfiguration { Name = "Archive", Locations = new BackupLocationCollection { archive } });
                Container.Current.Resolve<IRepositoriesMaintenanceManager>().WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMinutes(1));

                var attached = Container.Current.Resolve<IRepositoriesProvider>().AllRepositories.Values.Single(x => x.Name == "Archive");
                var machines = Container.Current.Resolve<IBackupRepositoryService>().GetBackupAgents(attached.Id);
                Assert.Equal(RepositoryStatus.Ready, attached.Status);
                // Attached machines get their own ids, and RealId links each one to the original
                // agent id, so the data list keeps its order.
                AssertRecoveryPoints(attached.Id, new AgentIdsCollection(agentIds.Select(id => machines.Single(x => x.RealId == id).Id)), data);
            });
        }

        /// <summary>
        /// Runs the test in the started Core with an archive (of the version given) of the recovery points of two machines, each
        /// of its own data, in a container of the cloud given.
        /// </summary>
        private static void WithCloudArchive(CloudType cloudType, BackupVersion version, Action<CloudBackupLocation, AgentIdsCollection, List<byte[]>> test)
        {
            // The cloud storage is started first, and a new source repository in the running Core
            // is set up inside it, so the test runs with both available.
            StartedCloudStorage.Run(() => DvmRepositoryCreationTests.WithNewRepository(source =>
            {
                var agentIds = new AgentIdsCollection { Guid.NewGuid(), Guid.NewGuid() };
                // Byte i of machine n is 10·n + i / BlockSize + 1: machine 0 has blocks of 1, 2,
                // 3, 4 and machine 1 of 11, 12, 13, 14, 32768 bytes each.
                var data = agentIds.Select((agentId, n) => Enumerable.Range(0, 4 * BlockSize).Select(i => (byte)(10 * n + i / BlockSize + 1)).ToArray()).ToList();
                for (var n = 0; n < agentIds.Count; n++)
                {
                    DvmVolumeImageBuildingTests.BuildImage(source, agentIds[n], data: data[n]);
                }

                // Maintenance with a cache refresh makes the new points visible to the backup job
                // that follows.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = source.Id, RefreshRecoveryPointsCache = true });
                var accountId = Container.Current.Resolve<ICloudService>().AddConfigurationAccount(cloudType == CloudType.Azure ? StartedCloudStorage.AzureAccount() : StartedCloudStorage.AmazonAccount());
                // Amazon archives need the AmazonCloudBackupLocation type; both use the container
                // "archives" and the path "core1".
                var archive = cloudType == CloudType.Azure
                    ? new CloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" }
                    : new AmazonCloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" };

                var request = new BackupJobRequest { Location = archive, AgentIds = agentIds, BackupVersion = version, MaxSegmentSizeMB = -1 };
                Assert.Equal(JobStatus.Succeeded, Wait(Container.Current.Resolve<IBackupService>().StartBackup(request)).Status);
                test(archive, agentIds, data);
            }));
        }

        /// <summary>
        /// Looks up the job by id and waits on it through the repository creation tests' helper,
        /// returning the finished job.
        /// </summary>
        private static IBackgroundJob Wait(Guid jobId)
        {
            return DvmRepositoryCreationTests.Wait(Container.Current.Resolve<IBackgroundJobsProvider>().FindById(jobId));
        }

        /// <summary>Each machine has one recovery point in the repository given, which reads back the machine's data.</summary>
        private static void AssertRecoveryPoints(Guid repositoryId, AgentIdsCollection agentIds, List<byte[]> data)
        {
            for (var n = 0; n < agentIds.Count; n++)
            {
                // Single fails unless the machine has exactly one point in this repository, even
                // if it has points elsewhere.
                var point = Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(agentIds[n]).Values.Single(x => x.RepositoryId == repositoryId);
                // The buffer is the size of the machine's data, so the read covers the whole
                // written image from offset 0.
                var read = new AdHocBuffer<byte>(new byte[data[n].Length]);
                using (var mount = point.VolumeImages.Single().MountReadOnly())
                {
                    mount.StartRead(read, 0, (uint)read.Block.Length).Wait();
                }

                Assert.Equal(data[n], read.Block);
            }
        }
    }
}
