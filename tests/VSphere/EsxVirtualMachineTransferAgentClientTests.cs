/*
 * Tests the transfer agent client of an ESX virtual machine against a faked machine client and a
 * faked recovery point store. The machine reports one volume whose capacity is ten 8192-byte
 * blocks plus 100 bytes and whose used capacity is marked invalid. Taking a snapshot lists the
 * machine's volumes, and it is refused for an invalid used capacity unless the client is created
 * allowing it. Block bitmaps are loaded back from the streams the client returns. The next epoch
 * in the driver metadata comes from the highest stored image, or from the machine's own epoch when
 * there are no images.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Implementation.VSphere.Transfer;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class EsxVirtualMachineTransferAgentClientTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly VolumeName _volume = new VolumeName("\\\\?\\Volume{6b29fc40-ca47-1067-b31d-00dd010662da}\\", "C:");
        /// <summary>
        /// Returned both by ReadVolumesMetadata and by ReadVolumeMetadata, so every path sees the
        /// same capacity and the same invalid used capacity.
        /// </summary>
        private readonly EsxVolumeMetadata _metadata;
        private readonly Fake<IEsxVirtualMachineClient> _machine = new Fake<IEsxVirtualMachineClient>();
        private readonly Fake<IRecoveryPointsProvider> _recoveryPoints = new Fake<IRecoveryPointsProvider>();

        public EsxVirtualMachineTransferAgentClientTests()
        {
            _metadata = new EsxVolumeMetadata
            {
                Name = _volume.GuidName,
                DisplayName = "C:",
                CapacityInBytes = 10 * 8192 + 100,
                UsedCapacity = new EsxVolumeCapacity { IsUsedCapacityValid = false },
            };
            var snapshotInfo = new VolumeSnapshotInfoDictionary { { _volume, new VolumeSnapshotInfo() } };
            _machine.Returns("GetVolumeSnapshotInfo", snapshotInfo)
                .Returns("ReadVolumesMetadata", new EsxVolumeMetadataCollection { _metadata })
                .Returns("ReadVolumeMetadata", _metadata)
                .Returns("GetEpoch", 7u);
            // No stored images by default; TheNextEpochFollowsTheHighestImage replaces this setup.
            _recoveryPoints.Returns("FindVolumeImages", new IVolumeImage[0]);
        }

        /// <summary>
        /// allowInvalidUsedCapacity decides whether the invalid used capacity in _metadata is
        /// tolerated; every test passes true except the refusal test.
        /// </summary>
        private EsxVirtualMachineTransferAgentClient CreateClient(bool allowInvalidUsedCapacity)
        {
            return new EsxVirtualMachineTransferAgentClient(new AgentDescriptor { Id = _agentId, DisplayName = "web" }, _machine.Object,
                _recoveryPoints.Object, allowInvalidUsedCapacity, CancellationToken.None);
        }

        private TakeSnapshotResponse TakeSnapshot(bool allowInvalidUsedCapacity)
        {
            var request = new TakeSnapshotRequest();
            request.Volumes.Add(_volume);
            return CreateClient(allowInvalidUsedCapacity).TakeSnapshot(TimeSpan.FromMinutes(1), request, CancellationToken.None);
        }

        [Fact]
        public void TheSnapshotListsTheVolumesOfTheMachine()
        {
            var response = TakeSnapshot(true);

            Assert.Equal(new[] { _volume }, response.VolumeSnapshots.Keys);
            Assert.NotEqual(Guid.Empty, response.SnapshotSetId);
        }

        [Fact]
        public void AVolumeWithoutAValidUsedCapacityRefusesTheSnapshotUnlessAllowed()
        {
            Assert.Throws<InvalidOperationException>(() => TakeSnapshot(false));
        }

        [Fact]
        public void WithoutAPreviousImageTheChangedBlocksAreAllAllocatedBlocks()
        {
            // Eleven bits with three of them set. Without a previous image the client returns this
            // allocation map as the changed blocks, so the three set bits come back and the
            // machine is never asked for its changed blocks.
            var allocated = new Bitmap(11UL);
            allocated.SetRange(2, 3);
            _machine.Returns("GetVolumeAllocatedBlocks", allocated);

            // Created with size 0 because its contents come from the loaded stream.
            var bitmap = new Bitmap(0UL);
            using (var stream = CreateClient(true).GetVolumeChangedBlocks(Guid.NewGuid(), _volume, CancellationToken.None))
            {
                bitmap.Load(stream);
            }

            Assert.Equal(3UL, bitmap.CountSetBits());
            Assert.DoesNotContain("GetVolumeChangedBlocks", _machine.Calls);
        }

        [Fact]
        public void WhenTheServerCannotTellTheAllocatedBlocksEveryWholeBlockIsSent()
        {
            // A SOAP fault means the server cannot tell which blocks are allocated, so the client
            // marks every whole block instead.
            _machine.On("GetVolumeAllocatedBlocks", _ => { throw new SoapException("not supported", XmlQualifiedName.Empty); });

            var bitmap = new Bitmap(0UL);
            using (var stream = CreateClient(true).GetVolumeAllocatedBlocks(Guid.NewGuid(), _volume, CancellationToken.None))
            {
                bitmap.Load(stream);
            }

            // A capacity of 10 * 8192 + 100 bytes holds ten whole 8192-byte blocks, and the
            // trailing 100 bytes do not fill a block, so ten bits are set.
            Assert.Equal(10UL, bitmap.CountSetBits());
        }

        [Fact]
        public void WithoutImagesTheNextEpochFollowsTheMachinesOwn()
        {
            var metadata = CreateClient(true).GetDriverMetadata(Guid.NewGuid(), _volume, CancellationToken.None);

            // The machine reports epoch 7, so the next epoch is 8; with no image there is no
            // previous epoch, which reads as 0, and the volume is not marked clean.
            Assert.Equal(8u, metadata.EpochNumber);
            Assert.Equal(0u, metadata.PreviousEpochNumber);
            Assert.False(metadata.IsClean);
        }

        [Fact]
        public void TheNextEpochFollowsTheHighestImage()
        {
            _recoveryPoints.Returns("FindVolumeImages", new[] { 3u, 5u }.Select(e => new Fake<IVolumeImage>().Returns("get_EpochNumber", e).Object).ToArray());

            // With images at epochs 3 and 5 the next epoch is one past the highest, 6, and the
            // machine's own epoch 7 is not used.
            Assert.Equal(6u, CreateClient(true).GetDriverMetadata(Guid.NewGuid(), _volume, CancellationToken.None).EpochNumber);
        }
    }
}
