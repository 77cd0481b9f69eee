using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The blocks of a volume that no image of a DVM repository's chain wrote, read through the started Core's recovery points.
    /// </summary>
    public class UnwrittenBlocksTests
    {
        [Fact]
        public void TheWholeVolumeOfAPartlyWrittenImageReadsWithZerosWhereNoImageWrote()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var agentId = Guid.NewGuid();
                DvmVolumeImageBuildingTests.BuildImage(repository, agentId, data: Enumerable.Repeat((byte)0xAB, 8192).ToArray());
                var image = Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => x.AgentId == agentId).Single();
                var volume = DvmVolumeImageBuildingTests.ReadVolume(image);

                Assert.Equal(Enumerable.Repeat((byte)0xAB, 8192).Concat(new byte[volume.Length - 8192]), volume);
            });
        }
    }
}
