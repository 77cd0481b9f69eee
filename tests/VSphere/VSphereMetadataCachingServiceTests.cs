/*
 * Checks, against a started Core with the caching service resolved from the container, that cached
 * volume metadata is kept per machine and per disk. Each write replaces what a machine already has
 * for that disk, reads by machine return all of its disks, and clearing removes one machine's
 * entries without touching another's.
 */
using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Contracts.VSphere.MetadataCaching;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    /// <summary>
    /// The volumes of ESX virtual machines read once (through a snapshot) and kept in the Core's database, per disk.
    /// </summary>
    public class VSphereMetadataCachingServiceTests
    {
        private static EsxVolumeMetadata Volume(string name, string diskId)
        {
            // Name and DisplayName share the drive letter, and DeviceId carries the disk the
            // volume belongs to.
            return new EsxVolumeMetadata { Name = name, DisplayName = name, DeviceId = diskId };
        }

        [Fact]
        public void TheVolumesOfEachDiskAreKeptAndReplacedPerMachine()
        {
            StartedCore.Run(() =>
            {
                var cache = Container.Current.Resolve<IVSphereMetadataCachingService>();
                var web = new AgentDescriptor { Id = Guid.NewGuid(), HostUri = new Uri("https://vcenter.example/vm-12") };
                // Two descriptors with distinct ids and host URIs stand for two machines; both use
                // "disk-1" to show that the same disk id does not collide across machines.
                var db = new AgentDescriptor { Id = Guid.NewGuid(), HostUri = new Uri("https://vcenter.example/vm-13") };

                cache.SetVolumesMetadata(web, "disk-1", new EsxVolumeMetadataCollection { Volume("C:", "disk-1"), Volume("D:", "disk-1") });
                cache.SetVolumesMetadata(web, "disk-2", new EsxVolumeMetadataCollection { Volume("E:", "disk-2") });
                cache.SetVolumesMetadata(db, "disk-1", new EsxVolumeMetadataCollection { Volume("F:", "disk-1") });
                // Overwrites web's disk-1: C: and D: are replaced by G:, not appended to.
                cache.SetVolumesMetadata(web, "disk-1", new EsxVolumeMetadataCollection { Volume("G:", "disk-1") });

                Assert.Equal(new[] { "G:" }, cache.GetVolumesMetadata(web, "disk-1").Select(v => v.Name));
                // Sorted before comparing because the order across disks is not part of what is
                // checked.
                Assert.Equal(new[] { "E:", "G:" }, cache.GetAllVolumesMetadata(web).Select(v => v.Name).OrderBy(n => n));
                Assert.True(cache.Contains(db, "disk-1"));

                cache.ClearVolumesMetadata(web);

                Assert.False(cache.Contains(web, "disk-2"));
                Assert.Empty(cache.GetAllVolumesMetadata(web));
                // db's entry written earlier survives clearing web.
                Assert.Equal(new[] { "F:" }, cache.GetAllVolumesMetadata(db).Select(v => v.Name));
            });
        }
    }
}
