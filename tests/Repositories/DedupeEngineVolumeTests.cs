/*
 * Runs on a fresh DVM repository of the started Core and reaches its dedupe volume through
 * IDvmRepositoryInternal. It covers a metadata integrity check before and after a record file is
 * deleted, the statistics after Reformat, and a Flush after the volume is unmounted and mounted
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The volume of the dedupe engine's stand-in under a DVM repository of the started Core: the metadata its checks read and
    /// the statistics it keeps.
    /// </summary>
    public class DedupeEngineVolumeTests
    {
        private const int BlockSize = 8192;

        [Fact]
        public void TheMetadataCheckOfTheRepositoryPassesOnAnIntactOneAndReportsALostRecord()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The 16384 bytes are two blocks: i / 8192 + 1 gives all 1s for the first 8192
                // bytes and all 2s for the next, so the two blocks differ.
                DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid(), data: Enumerable.Range(0, 2 * BlockSize).Select(i => (byte)(i / BlockSize + 1)).ToArray());
                var check = new CheckRepositoryIntegrityJobRequest { RepositoryId = repository.Id, Targets = ReadCheckTargets.Metadata };

                Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(check).Status);
                // Removes the record file whose path comes first in string order, so the second
                // check finds a record missing.
                File.Delete(Directory.GetFiles(Path.Combine(repository.Files.Single().Specification.DataPath, "records")).Min());
                Assert.Equal(JobStatus.Error, DvmRepositoryCreationTests.RunJob(check).Status);
            });
        }

        [Fact]
        public void AReformattedRepositorysVolumeCountsNoRecordsInItsStatistics()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid(), data: new byte[BlockSize]);

                repository.Reformat();

                var statistics = ((IDvmRepositoryInternal)repository).Volume.GetStatistics();
                Assert.Equal(0UL, statistics.UniqueRecords);
                Assert.Equal(0UL, statistics.FileSystemStats.Single().AllocatedRecords);
            });
        }

        [Fact]
        public void AVolumeMountedAgainAfterAnUnmountServesOperations()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var volume = ((IDvmRepositoryInternal)repository).Volume;
                volume.Unmount();
                volume.Mount();

                // Flush runs on another task with a thirty-second limit, so a volume that hangs
                // after remounting fails the test instead of blocking it.
                Assert.True(Task.Run(() => volume.Flush()).Wait(TimeSpan.FromSeconds(30)));
            });
        }
    }
}
