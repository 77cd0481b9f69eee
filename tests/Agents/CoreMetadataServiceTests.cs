/*
 * Reads the current machine's metadata through the started Core's container. It checks only that
 * memory, processors, network adapters and volumes were found, not their values, so it holds on
 * any machine with at least one adapter.
 */
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The metadata of the machine the started Core runs on.
    /// </summary>
    public class CoreMetadataServiceTests
    {
        [Fact]
        public void TheCoresMemoryProcessorsAdaptersAndVolumesAreRead()
        {
            StartedCore.Run(() =>
            {
                var metadata = Container.Current.Resolve<ICoreMetadataService>().GetCurrent(CancellationToken.None);

                Assert.True(metadata.PhysicalMemory > 0);
                Assert.NotEmpty(metadata.Processors);
                Assert.NotEmpty(metadata.NetworkAdapters);
                Assert.NotEmpty(metadata.Volumes);
            });
        }
    }
}
