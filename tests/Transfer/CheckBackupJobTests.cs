/*
 * Tests the archive check job. The first test, inside a started Core, builds a check job for an
 * empty temporary folder through the job instance builder and reads its work unit without running
 * it. The second test archives a four-block image from a new DVM repository. It runs a checksum
 * check that must succeed, then corrupts the archive's single data file and finally deletes it,
 * expecting a failure each time. Both tests delete their folder in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// The archive check job, as the started Core builds it.
    /// </summary>
    public class CheckBackupJobTests
    {
        [Fact]
        public void TheCheckOfAnArchiveIsBuiltFromTheStart()
        {
            StartedCore.Run(() =>
            {
                var folder = Path.Combine(Path.GetTempPath(), "p6-check-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    // CreateJob only builds the job; nothing is run against the folder.
                    var job = Container.Current.Resolve<IBackgroundJobInstanceBuilder>().CreateJob(new CheckBackupJobRequest { Location = new LocalBackupLocation { Path = folder } });

                    // The job's info must report the None work unit by name.
                    Assert.Equal(JobProgressUnit.None.Name, job.SelectInfo().WorkUnit);
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }

        [Fact]
        public void TheCheckWithChecksumsFailsOnAFlippedRecordAndOnAMissingDataFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p6-checksums-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                DvmRepositoryCreationTests.WithNewRepository(repository =>
                {
                    var archive = new LocalBackupLocation { Path = folder };
                    var agentId = Guid.NewGuid();
                    // Byte i holds i / 8192 + 1, so the four 8192-byte blocks are filled with 1,
                    // 2, 3 and 4 and each block differs.
                    DvmVolumeImageBuildingTests.BuildImage(repository, agentId, data: Enumerable.Range(0, 4 * 8192).Select(i => (byte)(i / 8192 + 1)).ToArray());
                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                    DvmRepositoryCreationTests.RunJob(new BackupJobRequest { Location = archive, AgentIds = new AgentIdsCollection { agentId }, BackupVersion = BackupVersion.V5VmMigrationsSupport });
                    // Each call runs a new checksum check job over the archive and returns its
                    // final status.
                    Func<JobStatus> check = () => DvmRepositoryCreationTests.RunJob(new CheckBackupJobRequest { Location = archive, CheckBackupTargets = CheckBackupTargets.Checksum }).Status;
                    // Single asserts that the archive holds exactly one data file.
                    var dataFile = Directory.GetFiles(folder, "*.data", SearchOption.AllDirectories).Single();

                    Assert.Equal(JobStatus.Succeeded, check());

                    var bytes = File.ReadAllBytes(dataFile);
                    // XOR with 0xFF inverts bytes 100 to 163, so all 64 differ from what was
                    // archived.
                    for (var i = 100; i < 164; i++)
                    {
                        bytes[i] ^= 0xFF;
                    }

                    File.WriteAllBytes(dataFile, bytes);
                    Assert.Equal(JobStatus.Failed, check());

                    // The data file is deleted after the corruption, so the check must also fail
                    // when the file is absent.
                    File.Delete(dataFile);
                    Assert.Equal(JobStatus.Failed, check());
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
