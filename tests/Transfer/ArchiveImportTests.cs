/*
 * Runs an archive round trip in the DVM repository test harness. A volume image with known data is
 * built in a source repository and archived to a local folder by a backup job. The agent's
 * recovery points are then deleted, and a restore job imports the archive into a second
 * repository. The test checks that the one recovery point left for the agent lies in the target
 * repository and keeps the original replay id. It also checks that the point reads back, byte for
 * byte, the data it was built from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// An archive of a recovery point built in a DVM repository, imported through the started Core into another DVM repository.
    /// </summary>
    public class ArchiveImportTests
    {
        /// <summary>
        /// Size in bytes of one block of test data; the image holds four such blocks.
        /// </summary>
        private const int BlockSize = 8192;
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void AnArchiveImportedIntoAnotherDvmRepositoryGivesBackTheRecoveryPointWithItsData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p6-import-" + Guid.NewGuid().ToString("N"));
            try
            {
                DvmRepositoryCreationTests.WithNewRepository(source =>
                {
                    var target = DvmRepositoryCreationTests.CreateRepository(folder, "Repository2");
                    // Byte i is i / 8192 + 1, so the four blocks hold the values 1, 2, 3 and 4;
                    // for example, byte 8192 is 2. Because the blocks differ, a read that mixed up
                    // their order would fail the final comparison.
                    var data = Enumerable.Range(0, 4 * BlockSize).Select(i => (byte)(i / BlockSize + 1)).ToArray();
                    var replayId = DvmVolumeImageBuildingTests.BuildImage(source, _agentId, data: data).Header.ReplayInfo.Id;
                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = source.Id, RefreshRecoveryPointsCache = true });
                    var archive = new LocalBackupLocation { Path = Path.Combine(folder, "archive") };
                    Directory.CreateDirectory(archive.Path);
                    DvmRepositoryCreationTests.RunJob(new BackupJobRequest { Location = archive, AgentIds = new AgentIdsCollection { _agentId }, BackupVersion = BackupVersion.V5VmMigrationsSupport });
                    ((IProlongedAction)Container.Current.Resolve<IRecoveryPointsService>().DeleteAgentRecoveryPoints(_agentId)).Wait();
                    // The agent is mapped to the target repository, which is what the RepositoryId
                    // assertion below depends on.
                    var import = new RestoreJobRequest { Location = archive, AgentIds = new AgentIdsCollection { _agentId } };
                    import.AgentsRepositoriesForRestore.Add(new AgentRepositoryRelationship { AgentId = _agentId, RepositoryId = target.Id });

                    Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(import).Status);
                    var point = Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId).Values.Single();
                    Assert.Equal(target.Id, point.RepositoryId);
                    var image = point.VolumeImages.Single();
                    Assert.Equal(replayId, image.Header.ReplayInfo.Id);
                    var read = new AdHocBuffer<byte>(new byte[data.Length]);
                    using (var mount = image.MountReadOnly())
                    {
                        // Reads every byte from offset 0 through a read-only mount. Wait blocks
                        // until the asynchronous read has filled the buffer, before the mount is
                        // disposed.
                        mount.StartRead(read, 0, (uint)data.Length).Wait();
                    }

                    Assert.Equal(data, read.Block);
                });
            }
            finally
            {
                // The folder exists only once something has been written into it, so this check
                // stops cleanup from throwing when the test fails early.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
