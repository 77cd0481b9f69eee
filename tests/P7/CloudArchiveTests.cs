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
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.P3;
using Replay.Core.Tests.P5;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P7
{
    /// <summary>
    /// An archive of two machines' recovery points written through the started Core to a container of an Azure or an Amazon S3
    /// account (on the storage services' replacements of this machine), checked there and imported into another repository.
    /// </summary>
    public class CloudArchiveTests
    {
        private const int BlockSize = 8192;

        [Theory]
        [InlineData(CloudType.Azure)]
        [InlineData(CloudType.AmazonCloud)]
        public void AnArchiveInACloudContainerIsCheckedAndImportedBackWithItsData(CloudType cloudType)
        {
            var folder = Path.Combine(Path.GetTempPath(), "p7-cloud-archive-" + Guid.NewGuid().ToString("N"));
            try
            {
                StartedCloudStorage.Run(() => DvmRepositoryCreationTests.WithNewRepository(source =>
                {
                    var target = DvmRepositoryCreationTests.CreateRepository(folder, "Repository2");
                    var agentIds = new AgentIdsCollection { Guid.NewGuid(), Guid.NewGuid() };
                    var data = agentIds.Select((agentId, n) => Enumerable.Range(0, 4 * BlockSize).Select(i => (byte)(10 * n + i / BlockSize + 1)).ToArray()).ToList();
                    for (var n = 0; n < agentIds.Count; n++)
                    {
                        DvmVolumeImageBuildingTests.BuildImage(source, agentIds[n], data: data[n]);
                    }

                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = source.Id, RefreshRecoveryPointsCache = true });
                    var cloud = Container.Current.Resolve<ICloudService>();
                    var accountId = cloud.AddConfigurationAccount(cloudType == CloudType.Azure ? StartedCloudStorage.AzureAccount() : StartedCloudStorage.AmazonAccount());
                    var archive = cloudType == CloudType.Azure
                        ? new CloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" }
                        : new AmazonCloudBackupLocation { AccountId = accountId, ContainerName = "archives", Path = "core1" };

                    Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(new BackupJobRequest { Location = archive, AgentIds = agentIds, BackupVersion = BackupVersion.V5VmMigrationsSupport }).Status);
                    Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(new CheckBackupJobRequest { Location = archive }).Status);

                    var import = new RestoreJobRequest { Location = archive, AgentIds = agentIds };
                    foreach (var agentId in agentIds)
                    {
                        ((IProlongedAction)Container.Current.Resolve<IRecoveryPointsService>().DeleteAgentRecoveryPoints(agentId)).Wait();
                        import.AgentsRepositoriesForRestore.Add(new AgentRepositoryRelationship { AgentId = agentId, RepositoryId = target.Id });
                    }

                    Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(import).Status);
                    for (var n = 0; n < agentIds.Count; n++)
                    {
                        var point = Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(agentIds[n]).Values.Single();
                        var read = new AdHocBuffer<byte>(new byte[data[n].Length]);
                        using (var mount = point.VolumeImages.Single().MountReadOnly())
                        {
                            mount.StartRead(read, 0, (uint)read.Block.Length).Wait();
                        }

                        Assert.Equal(target.Id, point.RepositoryId);
                        Assert.Equal(data[n], read.Block);
                    }

                    var manifest = cloud.ListAllItems(new CloudLocation { AccountId = accountId, ContainerName = "archives" }).Single(item => item.Name == "backup.manifest");
                    cloud.DeleteFile(new CloudLocation { AccountId = accountId, ContainerName = "archives", Path = manifest.Path });

                    Assert.Equal(JobStatus.Failed, DvmRepositoryCreationTests.RunJob(new CheckBackupJobRequest { Location = archive }).Status);
                }));
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
