/*
 * Checks, inside a started Core, that a metadata cache made by the factory returns both the full
 * and the light header of a snapshot once they have been added. The cache is created for a random
 * repository id with a default path and is deleted in the finally block, so a failing assert
 * leaves no cache behind.
 */
using System;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// The local metadata cache of an O3E repository, as the started Core makes it.
    /// </summary>
    public class O3EMetadataCacheTests
    {
        [Fact]
        public void TheHeadersOfANewSnapshotAreFoundByItsName()
        {
            StartedCore.Run(() =>
            {
                var agentId = Guid.NewGuid();
                var volumeId = Guid.NewGuid();
                // The snapshot name joins agent id, volume id and number with '#', ending in '#7'
                // here; the same string is the key GetVolumeImageHeader looks up.
                var name = agentId + "#" + volumeId + "#7";
                var cache = Container.Current.Resolve<IO3EMetadataCachingServiceFactory>().Create(Guid.NewGuid().ToString(), new O3ERepositoryPath());
                try
                {
                    // The full header is registered through the new-snapshot notification and the
                    // light header is added separately, so each assert reads through a different
                    // path.
                    cache.OnNewVolumeSnapshotCreated(new O3EVolumeSnapshotSpecification { Name = name, Number = 7 },
                        new VolumeImageHeader { ReplayInfo = new ReplayInfo { Id = volumeId, Number = 7 }, Metadata = new AgentMetadata { AgentId = agentId } });
                    cache.AddVolumeImageHeaderLight(new VolumeImageHeaderLight { ReplayInfo = new ReplayInfo { Id = volumeId, Number = 7 }, AgentId = agentId });

                    Assert.Equal(7u, cache.GetVolumeImageHeader(name).ReplayInfo.Number);
                    // Assert.Single also checks that the cache holds exactly one light header.
                    Assert.Equal(7u, Assert.Single(cache.GetSnapshotHeadersLight()).ReplayInfo.Number);
                }
                finally
                {
                    cache.DeleteMetadataCache();
                }
            });
        }
    }
}
