/*
 * Builds three chained one-block images an hour apart, plus a fourth on top of the newest. It then
 * deletes the middle hour's image through an ad hoc delete job. The test checks that three images
 * remain, that their previous and next links skip the deleted one, and that reading the newest
 * image still returns the data of the image below it.
 */
using System;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Ioc;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The chain of a volume's images after the started Core merged some of them.
    /// </summary>
    public class RollupChainTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void AnAdHocDeleteOfAMiddleImageLinksTheBaseTheMergedImageAndTheNextOne()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                IVolumeImage image = null;
                // Counting down from 3 builds the oldest image first, with each image on the
                // previous one. Each image's byte equals its hour, so the images hold 3, 2, 1.
                for (var hour = 3; hour >= 1; hour--)
                {
                    image = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, image, DateTime.UtcNow.AddHours(-hour), Enumerable.Repeat((byte)hour, 8192).ToArray());
                }

                // The fourth image is built on the hour-1 image without data or timestamp
                // arguments.
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, image);
                // The window from 2.5 to 1.5 hours ago holds only the image created two hours ago.
                var request = new AdHocDeleteRecoveryPointsRequest { StartTime = DateTime.UtcNow.AddHours(-2.5), EndTime = DateTime.UtcNow.AddHours(-1.5) };
                request.AgentIds.Add(_agentId);

                Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(request).Status);
                // Ordering by creation time gives the hour-3 image first and the fourth image
                // last.
                var chain = Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => x.AgentId == _agentId).OrderBy(x => x.UtcCreatedTimestamp).ToArray();
                Assert.Equal(3, chain.Length);
                Assert.Same(chain[1], Assert.Single(chain[0].NextImages));
                Assert.Same(chain[0], chain[1].PreviousImage);
                Assert.Same(chain[1], chain[2].PreviousImage);
                var read = new AdHocBuffer<byte>(new byte[8192]);
                using (var mount = chain[2].MountReadOnly())
                {
                    mount.StartRead(read, 0, 8192).Wait();
                }

                // The fourth image carried no data, so its first byte must come from the hour-1
                // image, which holds 1.
                Assert.Equal(1, read.Block[0]);
            });
        }
    }
}
