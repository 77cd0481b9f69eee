/*
 * Tests for EsxVirtualMachineClient against faked vSphere objects. Each test's fresh constructor
 * arranges a machine "vm-12" whose extra configuration holds the agent id. The machine has one
 * snapshot named after the agent id and one persistent 1 GiB disk with key 2000. Tests override
 * single answers and then build a client with CreateClient. The changed-block tests answer
 * QueryChangedDiskAreas according to the start offset the client passes. They then check which
 * 8192-byte blocks are set in the bitmap the client builds from those answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Implementation.VSphere;
using VimApi;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class EsxVirtualMachineClientTests
    {
        private const long MiB = 1024 * 1024;
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Fake<IVSphereService> _vsphereService = new Fake<IVSphereService>();
        private readonly Fake<IEsxVirtualMachine> _machine = new Fake<IEsxVirtualMachine>();
        /// <summary>
        /// The start offset of each QueryChangedDiskAreas call, in call order.
        /// </summary>
        private readonly List<ulong> _queriedOffsets = new List<ulong>();

        public EsxVirtualMachineClientTests()
        {
            // The snapshot is named with the agent id.
            // WithoutTheBackupSnapshotItsDisksCannotBeRead shows the client needs it to read
            // disks.
            var snapshot = new Fake<IEsxSnapshot>().Returns("get_Name", _agentId.ToString()).Object;
            // capacityInKB of 1024 * 1024 makes a 1 GiB disk, which is 131072 blocks of 8192
            // bytes.
            var disk = new VirtualDisk { key = 2000, capacityInKB = 1024 * 1024, backing = new VirtualDiskFlatVer2BackingInfo { diskMode = "persistent" } };
            _machine.Returns("get_Id", "vm-12").Returns("get_Name", "web")
                .Returns("get_ExtraConfiguration", new Dictionary<string, object> { { VSphereExtensions.EsxVirtualMachineAgentIdName, _agentId.ToString() } })
                .Returns("GetSnapshots", new[] { snapshot })
                .Returns("GetSnapshotConfigInfo", new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = new VirtualDevice[] { disk } } });
            var server = new Fake<IEsxServerInternal>().Returns("get_VirtualMachines", new[] { _machine.Object });
            _vsphereService.Returns("GetEsxServer", server.Object);
        }

        /// <summary>
        /// The default URI ends in vm-12, which is the fake machine's Id.
        /// </summary>
        private EsxVirtualMachineClient CreateClient(string hostUri = "https://vcenter.example/vm-12")
        {
            var descriptor = new AgentDescriptor { Id = _agentId, DisplayName = "web", HostUri = new Uri(hostUri) };
            var agentsProvider = new Fake<IAgentsProvider>()
                .Returns("get_ProtectedAgents", new Fake<IAgentsDictionary<IProtectedAgent>>().Object)
                .Returns("get_EsxVirtualMachineAgents", new Fake<IAgentsDictionary<IEsxVirtualMachineAgent>>().Object);
            return new EsxVirtualMachineClient(descriptor, agentsProvider.Object, _vsphereService.Object, null, null, null, null,
                new Fake<IVddkApiFactory>().Returns("Create", new Fake<IVddkApi>().Object).Object);
        }

        [Fact]
        public void TheMachineIsFoundOnItsServerByTheLastSegmentOfItsUri()
        {
            // The last URI segment vm-12 equals the machine's Id, so the server's machine is
            // returned.
            Assert.Same(_machine.Object, CreateClient().GetVirtualMachine());
        }

        [Fact]
        public void AMachineTheServerDoesNotHaveIsOffline()
        {
            // The agent id is removed from the extra configuration and the URI ends in vm-99.
            // Nothing then ties the machine to the descriptor.
            _machine.Returns("get_ExtraConfiguration", new Dictionary<string, object>());

            Assert.Throws<AgentIsOfflineException>(() => CreateClient("https://vcenter.example/vm-99").GetVirtualMachine());
        }

        [Fact]
        public void AnUnreachableServerMakesTheMachineOffline()
        {
            // Server lookup fails with a network error; the client must report the machine as
            // offline and keep the error as the inner exception.
            _vsphereService.On("GetEsxServer", _ => { throw new WebException("no route"); });

            var error = Assert.Throws<AgentIsOfflineException>(() => CreateClient().GetVirtualMachine());

            Assert.IsType<WebException>(error.InnerException);
        }

        [Fact]
        public void ShutdownTellsWhetherTheMachineIsToBePoweredOnAgainAfterTheRestore()
        {
            _vsphereService.Returns("ReadConfiguration", new VSphereConfiguration());
            _machine.Returns("GetPowerState", VirtualMachinePowerState.PoweredOn).Returns("IsPoweredOn", true);
            // The machine was on, so Shutdown returns true and calls the machine's Shutdown.
            Assert.True(CreateClient().Shutdown(CancellationToken.None));
            Assert.Contains("Shutdown", _machine.Calls);

            _machine.Returns("GetPowerState", VirtualMachinePowerState.PoweredOff).Returns("IsPoweredOn", false);
            Assert.False(CreateClient().Shutdown(CancellationToken.None));
        }

        [Fact]
        public void WithoutAChangeIdEveryBlockOfTheDiskCountsAsChanged()
        {
            var bitmap = CreateClient().GetDiskChangedBlocks(new DiskName("disk", "Disk 1", 2000));

            // With no change id, all 1024 MiB / 8192 = 131072 blocks are set, and the server is
            // never asked.
            Assert.Equal((ulong)(1024 * MiB / 8192), bitmap.CountSetBits());
            Assert.DoesNotContain("QueryChangedDiskAreas", _machine.Calls);
        }

        [Fact]
        public void TheChangedAreasOfEveryPageOfTheDiskAreMarked()
        {
            // The server answers for half of the disk at a time.
            _machine.On("QueryChangedDiskAreas", args =>
            {
                // args[2] is the start offset. Each answer covers 512 MiB, so the client asks
                // again at startOffset + length, which gives offsets 0 and 536870912.
                var start = (ulong)args[2];
                _queriedOffsets.Add(start);
                return new DiskChangeInfo
                {
                    startOffset = (long)start,
                    length = 512 * MiB,
                    changedArea = new[] { new DiskChangeExtent { start = (long)start + 8192, length = 8192 } }
                };
            });

            var bitmap = CreateClient().GetDiskChangedBlocks(new DiskName("disk", "Disk 1", 2000), "52 aa/17");

            Assert.Equal(new ulong[] { 0, 512 * MiB }, _queriedOffsets);
            // Each page's change starts 8192 bytes into it. That marks block 0 / 8192 + 1 = 1 and
            // block 536870912 / 8192 + 1 = 65537.
            Assert.Equal(new ulong[] { 1, 512 * MiB / 8192 + 1 }, Enumerable.Range(0, (int)bitmap.Count).Where(i => bitmap.GetAt((ulong)i)).Select(i => (ulong)i));
        }

        [Fact]
        public void ALaterPageWithoutChangedAreasAddsNothing()
        {
            // The server answers for half of the disk at a time; the second half has no changes.
            _machine.On("QueryChangedDiskAreas", args => new DiskChangeInfo
            {
                startOffset = (long)(ulong)args[2],
                length = 512 * MiB,
                changedArea = (ulong)args[2] == 0 ? new[] { new DiskChangeExtent { start = 8192, length = 8192 } } : null
            });

            // A null changedArea on the second page adds no bits and does not fail the query.
            var bitmap = CreateClient().GetDiskChangedBlocks(new DiskName("disk", "Disk 1", 2000), "52 aa/17");

            Assert.Equal(1UL, bitmap.CountSetBits());
            Assert.True(bitmap.GetAt(1));
        }

        [Fact]
        public void AFirstPageWithoutChangedAreasDoesNotEndTheQuery()
        {
            // The first half of the disk has no changes; the second half has one.
            _machine.On("QueryChangedDiskAreas", args => new DiskChangeInfo
            {
                startOffset = (long)(ulong)args[2],
                length = 512 * MiB,
                changedArea = (ulong)args[2] == 0 ? null : new[] { new DiskChangeExtent { start = 512 * MiB, length = 8192 } }
            });

            // An empty first page must not stop the loop, or the change at block 65536 would be
            // lost.
            var bitmap = CreateClient().GetDiskChangedBlocks(new DiskName("disk", "Disk 1", 2000), "52 aa/17");

            Assert.Equal(1UL, bitmap.CountSetBits());
            Assert.True(bitmap.GetAt(512 * MiB / 8192));
        }

        [Fact]
        public void AChangeInALaterExtentOfAVolumeIsMarkedAfterTheWholeEarlierExtent()
        {
            // Two 1 MiB extents; the change is the first block of the second one, logical block 128.
            _machine.Returns("QueryChangedDiskAreas", new DiskChangeInfo
            {
                length = 1024 * MiB,
                changedArea = new[] { new DiskChangeExtent { start = 4 * MiB, length = 8192 } }
            });
            // Extents are in 512-byte sectors. Sectors 2048 to 4095 are bytes 1 MiB to 2 MiB, and
            // sectors 8192 to 10239 start at byte 4 MiB. The change at 4 MiB therefore follows the
            // first extent's 1 MiB / 8192 = 128 blocks.
            var volume = new EsxVolumeMetadata
            {
                DeviceId = new VirtualDisk().GetId(),
                CapacityInBytes = 2 * MiB,
                EsxVolumeExtents = new EsxVolumeExtentCollection
                {
                    new EsxVolumeExtent { StartSectorOffset = 2048, EndSectorOffset = 4095 },
                    new EsxVolumeExtent { StartSectorOffset = 8192, EndSectorOffset = 10239 }
                }
            };

            // The fixed answer starts at offset 0 with length 1024 MiB, so one call covers the
            // whole disk.
            var bitmap = CreateClient().GetVolumeChangedBlocks(volume, "52 aa/17");

            Assert.Equal(1UL, bitmap.CountSetBits());
            Assert.True(bitmap.GetAt(128));
        }

        [Fact]
        public void TheLastSectorOfTheDiskIsQueriedToo()
        {
            // The first answer stops one sector before the end of the disk; that sector has changed.
            _machine.On("QueryChangedDiskAreas", args =>
            {
                var start = (long)(ulong)args[2];
                // The first answer ends at byte 1073741312, one sector short of the end. The
                // client must query again there, and the second answer covers the last 512 bytes,
                // which have changed.
                return new DiskChangeInfo { startOffset = start, length = start == 0 ? 1024 * MiB - 512 : 512, changedArea = new[] { new DiskChangeExtent { start = start, length = 512 } } };
            });

            var bitmap = CreateClient().GetDiskChangedBlocks(new DiskName("disk", "Disk 1", 2000), "52 aa/17");

            // Byte 1073741312 falls in block 1073741312 / 8192 = 131071, the last block.
            Assert.True(bitmap.GetAt(1024 * MiB / 8192 - 1));
        }

        [Fact]
        public void TheDisksOfTheBackupSnapshotAreReadWithoutIndependentOnes()
        {
            // A disk in independent_persistent mode is left out of the snapshot's disks.
            var independent = new VirtualDisk { key = 2001, backing = new VirtualDiskFlatVer2BackingInfo { diskMode = "independent_persistent" } };
            var disk = new VirtualDisk { key = 2000, backing = new VirtualDiskFlatVer2BackingInfo { diskMode = "persistent" } };
            _machine.Returns("GetSnapshotConfigInfo", new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = new VirtualDevice[] { disk, independent } } });

            Assert.Equal(new[] { 2000 }, CreateClient().GetVirtualDisks(true).Select(d => d.key));
        }

        [Fact]
        public void WithoutTheBackupSnapshotItsDisksCannotBeRead()
        {
            // With no snapshots at all, the backup snapshot cannot be found.
            _machine.Returns("GetSnapshots", new IEsxSnapshot[0]);

            Assert.Throws<InvalidOperationException>(() => CreateClient().GetVirtualDisks(true));
        }

        [Fact]
        public void ABrokenDiskChainStopsTheBackupAndLeavesNoSnapshot()
        {
            // A delta disk whose base disk is gone: no parent, no content id.
            var disk = new VirtualDisk { key = 2000, backing = new VirtualDiskFlatVer2BackingInfo { diskMode = "persistent", fileName = "[ds1] web/web-000001.vmdk" } };
            _machine.Returns("get_Configuration", new EsxVirtualMachineConfiguration(new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = new VirtualDevice[] { disk } } }));
            string removed = null;
            // Records the name of the snapshot the client removes.
            _machine.On("RemoveSnapshot", args => { removed = (string)args[0]; return null; });

            // Preparation fails on the broken chain. The snapshot named by the agent id is removed
            // and no new snapshot is created.
            Assert.Throws<VddkConnectionException>(() => CreateClient().PrepareForBackupOrRestore(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), ShadowCopyType.FilesSystem, CancellationToken.None));

            Assert.Equal(_agentId.ToString(), removed);
            Assert.DoesNotContain("CreateSnapshot", _machine.Calls);
        }
    }
}
