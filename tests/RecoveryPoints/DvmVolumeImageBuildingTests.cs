/*
 * Builds images into a new DVM repository through the started Core's builder factory, using
 * BuildImage, then checks what the catalog, the delete job and a forced rollup make of them.
 * FileSearchServiceTests also uses BuildImage and passes it volume data, and ReadVolume reads a
 * built image back through its read-only mount. Each test runs inside
 * DvmRepositoryCreationTests.WithNewRepository, and jobs are awaited by casting them to
 * IProlongedAction.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Volume images built through the started Core's volume image builder factory into a DVM repository it created.
    /// </summary>
    public class DvmVolumeImageBuildingTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void ABuiltImageIsInTheCatalogUnderItsHeader()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The ReplayInfo id from the returned image's header is kept to match it against
                // the image the catalog reports.
                var replayId = BuildImage(repository, _agentId).Header.ReplayInfo.Id;

                // Single fails unless the agent has exactly one recovery point holding exactly one
                // volume image.
                var image = Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId).Values.Single().VolumeImages.Single();
                Assert.Equal("C:", image.Header.DisplayName);
                Assert.Equal(replayId, image.Header.ReplayInfo.Id);
            });
        }

        [Fact]
        public void TheRecoveryPointsOfAnAgentInADvmRepositoryAreDeleted()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                BuildImage(repository, _agentId);

                // DeleteAgentRecoveryPoints returns the job, which is waited on before its status
                // and the catalog are read.
                var job = Container.Current.Resolve<IRecoveryPointsService>().DeleteAgentRecoveryPoints(_agentId);
                ((IProlongedAction)job).Wait();

                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Empty(Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId));
            });
        }

        [Fact]
        public void AForcedRollupKeepsOneImageADayPastTheDefaultPolicysHourlyPoints()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The first image is a base taken at 01:00 UTC eight days before today; the loop
                // adds incrementals at 02:00 through 06:00 of that day, six images in all on one
                // day.
                var image = BuildImage(repository, _agentId, null, DateTime.UtcNow.Date.AddDays(-8).AddHours(1));
                var rpfsFolder = Path.Combine(repository.Files.Single().Specification.DataPath, "rpfs");
                // The file count after the base image is the baseline that the final assertion
                // adds to.
                var filesWithTheFirstImage = Directory.GetFiles(rpfsFolder).Length;
                for (var hour = 2; hour <= 6; hour++)
                {
                    image = BuildImage(repository, _agentId, image, DateTime.UtcNow.Date.AddDays(-8).AddHours(hour));
                }

                // A seventh image, timestamped now, continues the same chain.
                BuildImage(repository, _agentId, image);
                // The cache refresh happens before the agent lookup and the forced rollup.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                var agent = Container.Current.Resolve<IAgentsProvider>().AllKnownAgents[_agentId];

                var job = Container.Current.Resolve<IBackgroundJobsProvider>().FindById(Container.Current.Resolve<IRollupService>().ForceRollup(agent));
                ((IProlongedAction)job).Wait();

                Assert.Equal(JobStatus.Succeeded, job.Status);
                // Two recovery points remain: one for the old day's six images and the recent one.
                Assert.Equal(2, Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId).Count);

                // The next maintenance has the repository's cleaner delete the merged images' files, index files too: the merge's
                // three are left beside the first image's.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id });
                Jobs.StartedCoreWithDatabase.Eventually(() => Directory.GetFiles(rpfsFolder).Length == filesWithTheFirstImage + 3);
                Assert.Equal(filesWithTheFirstImage + 3, Directory.GetFiles(rpfsFolder).Length);
            });
        }

        /// <summary>
        /// The whole volume of an image built by <see cref="BuildImage"/>, read through the image's read-only mount.
        /// </summary>
        internal static byte[] ReadVolume(IVolumeImage image)
        {
            // 1 MB, the same 1 << 20 that BuildImage gives as the volume's RawCapacity and
            // TotalCapacity; the mount is disposed once the read has completed.
            var volume = new byte[1 << 20];
            using (var mount = image.MountReadOnly(true))
            {
                mount.StartRead(new AdHocBuffer<byte>(volume), 0, (uint)volume.Length).Wait();
            }

            return volume;
        }

        /// <summary>
        /// Builds an image of the agent into the repository through the started Core's builder factory: a base image of
        /// a new NTFS volume, or the next incremental image on <paramref name="previous"/>, taken at the time given (now by default),
        /// holding the data given (whole blocks of 8 KB) from the start of the volume.
        /// </summary>
        internal static IVolumeImage BuildImage(IRepository repository, Guid agentId, IVolumeImage previous = null, DateTime? utcTimestamp = null, byte[] data = null)
        {
            // A base image gets a new volume name with display name "C:"; an incremental reuses
            // its parent's name so that it lands on the same volume.
            var name = previous == null ? new VolumeName(@"\\?\Volume{" + Guid.NewGuid() + @"}\", "C:") : previous.VolumeName;
            var metadata = new AgentMetadata { AgentId = agentId };
            metadata.Volumes.Add(new Volume { Name = name, DisplayName = @"C:\", FileSystem = FileSystemType.Ntfs, RawCapacity = 1 << 20 });
            // Number and PreviousImageNumber chain the images: a base is 1 on 0, and an
            // incremental on epoch 3 is 4 on 3. An incremental also keeps its parent's
            // DriverVolumeId as the id.
            var header = new VolumeImageHeader
            {
                Name = name,
                DisplayName = "C:",
                ReplayInfo = new ReplayInfo
                {
                    Id = previous == null ? Guid.NewGuid() : previous.DriverVolumeId,
                    Number = previous == null ? 1 : previous.EpochNumber + 1,
                    PreviousImageNumber = previous == null ? 0 : previous.EpochNumber,
                    UtcTimestamp = utcTimestamp ?? DateTime.UtcNow,
                    DependentVolumeNames = new VolumeNameCollection()
                },
                Metadata = metadata
            };
            var parameters = new VolumeImageBuilderParameters { AgentId = agentId, AgentDisplayName = "Agent1", Header = header, Repository = repository, TotalCapacity = 1 << 20 };
            var factory = Container.Current.Resolve<IVolumeImageBuilderFactory>();
            // The factory method is chosen by whether a parent was given; the builder is disposed
            // after the image is committed and marked complete.
            using (var builder = previous == null ? factory.CreateVolumeImageBuilder(parameters) : factory.CreateIncrementalVolumeImageBuilder(parameters, previous))
            {
                if (data != null)
                {
                    // The count passed is in 8 KB blocks, so 64 KB of data is 8 blocks; integer
                    // division drops from the count any tail shorter than a block.
                    builder.StartWrite(new AdHocBuffer<byte>(data), 0, (uint)data.Length / 8192).Wait();
                }

                // Commit comes before MarkComplete, which is handed the image that Commit
                // returned.
                var image = builder.Commit(CancellationToken.None);
                builder.MarkComplete(image);
                return image;
            }
        }
    }
}
