/*
 * Tests that VolatileVolumeImagesRegistryService.ExcludeRegisteredVolumes blocks while any
 * registration scope is open. Once the last scope closes, it returns the given ids unchanged when
 * none was registered. Two scopes are opened, the exclusion starts on another thread, and the
 * scopes close one at a time.
 */
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Implementation.GlobalSync;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class VolatileVolumeImagesRegistryServiceTests
    {
        [Fact]
        public async Task ExcludeWaitsUntilEveryRegistrationScopeIsClosed()
        {
            using (var registry = new VolatileVolumeImagesRegistryService(null))
            {
                var first = registry.EnterRegistrationScope();
                var second = registry.EnterRegistrationScope();

                var exclude = Task.Run(() => registry.ExcludeRegisteredVolumes(new[] { "image-1" }).ToList());

                first.Dispose();
                Assert.False(exclude.Wait(300));

                second.Dispose();
                var result = await exclude;
                Assert.Equal(new[] { "image-1" }, result);
            }
        }
    }
}
