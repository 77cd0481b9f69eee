/*
 * Runs a volume transfer job's action directly inside the started core, with a fake agent,
 * transfer client and repository. The repository captures the image builder parameters the job
 * passes and then throws, which stops the job there. The test can then read the header the job
 * built from the driver metadata and the transfer's timestamp.
 */
using System;
using System.IO;
using System.Reflection;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Transfer;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A volume of a transfer is built into its repository under the header of the new image: the driver's volume id and
    /// epochs and the time of the transfer's snapshot (the repositories name and keep the image by it).
    /// </summary>
    public class VolumeTransferJobTests
    {
        [Fact]
        public void TheRepositoryBuildsTheImageUnderTheHeaderOfTheSnapshot()
        {
            StartedCore.Run(() =>
            {
                // The allocated blocks bitmap has 16 blocks with only block 3 set, and it is saved
                // once into a buffer.
                var bitmap = new MemoryStream();
                var blocks = new Bitmap(16UL);
                blocks.SetAt(3, true);
                blocks.Save(bitmap);
                var driverVolumeId = Guid.NewGuid();
                // Each GetVolumeAllocatedBlocks call gets a fresh stream over the saved bytes, so
                // every read starts at the beginning of the bitmap. The driver metadata gives a
                // volume id, epoch 7 and restored epoch 4, which the header must carry.
                var transferClient = new Fake<ITransferAgentClient>()
                    .Returns("GetDriverMetadata", new DriverMetadata { Id = driverVolumeId, EpochNumber = 7, RestoredEpochNumber = 4 })
                    .On("GetVolumeAllocatedBlocks", _ => new MemoryStream(bitmap.ToArray()));
                var configuration = new Fake<IAgentConfigurationController>()
                    .Returns("get_OfProtection", new Fake<IAgentProtectionConfigurator>().Returns("Get", new AgentProtectionConfiguration()).Object);
                var agent = new Fake<IProtectedAgent>().Returns("get_Id", Guid.NewGuid()).Returns("get_DisplayName", "machine01")
                    .Returns("get_Configuration", configuration.Object)
                    .Returns("GetAgentClient", new Fake<IAgentClient>().Returns("GetTransferAgentClient", transferClient.Object).Object);
                VolumeImageBuilderParameters built = null;
                var refused = new InvalidOperationException("the repository is a stand-in");
                var repository = new Fake<IRepository>().Returns("get_Id", Guid.NewGuid())
                    .On("CreateVolumeSnapshotBuilder", args => { built = (VolumeImageBuilderParameters)args[0]; throw refused; });
                var snapshotTime = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
                var volume = new VolumeName { GuidName = "\\\\?\\Volume{1}\\", DisplayName = "C:" };
                var request = new VolumeTransferJobRequest
                {
                    ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                    TransferParameters = new TransferParameters
                    {
                        Agent = agent.Object,
                        Repository = repository.Object,
                        TransferConfiguration = new AgentTransferConfiguration(),
                        UtcTimestamp = snapshotTime
                    },
                    VolumeName = volume,
                    IsBaseImage = true,
                    AgentMetadata = new AgentMetadata()
                };
                var job = (VolumeTransferJob)Container.Current.Resolve<IBackgroundJobInstanceBuilder>().CreateJob(request);

                // JobActionInternal is a non-public property of BackgroundJob that returns the
                // job's action. Reading it by reflection runs the work synchronously, without
                // scheduling the job.
                var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);

                Assert.Same(refused, Assert.Throws<InvalidOperationException>(action));
                var header = built.Header;
                Assert.Equal(volume, header.Name);
                Assert.Equal(driverVolumeId, header.ReplayInfo.Id);
                Assert.Equal(7u, header.ReplayInfo.Number);
                // A base image has no previous image, so PreviousImageNumber is 0 while Number
                // takes epoch 7 and RestoredImageNumber takes restored epoch 4.
                Assert.Equal(0u, header.ReplayInfo.PreviousImageNumber);
                Assert.Equal(4u, header.ReplayInfo.RestoredImageNumber);
                // The transfer's UTC timestamp must reach the header unchanged.
                Assert.Equal(snapshotTime, header.ReplayInfo.UtcTimestamp);
            });
        }
    }
}
