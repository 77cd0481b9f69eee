/*
 * Builds a cloud recovery point from a transfer DTO with three volume images in different transfer
 * states, using a factory that only records what it is asked to create. Only the image whose
 * transfer is complete is passed to the factory and counted. The point takes its id and agent from
 * the DTO and its repository from the constructor. It reports itself as write-locked and refuses
 * new images with NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Implementation;
using Replay.Core.Implementation.CloudStorage;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudRecoveryPointTests
    {
        [Fact]
        public void OnlyVolumeImagesWhoseTransferCompletedAreShown()
        {
            var factory = new RecordingVolumeImageFactory();
            var dto = new RecoveryPointDto
            {
                RecoveryPointId = "rp-1",
                CoreId = Guid.NewGuid(),
                AgentId = Guid.NewGuid(),
                DisplayName = "C:",
                VolumeImages = new List<VolumeImageDto>
                {
                    new VolumeImageDto { VolumeImageId = "done", TransferState = TransferState.Complete },
                    new VolumeImageDto { VolumeImageId = "running", TransferState = TransferState.InProgress },
                    new VolumeImageDto { VolumeImageId = "waiting", TransferState = TransferState.NotStarted }
                }
            };
            var repositoryId = Guid.NewGuid();

            // The factory is called while the point is being constructed, so its record is
            // complete once the constructor returns.
            var recoveryPoint = new CloudRecoveryPoint(dto, repositoryId, factory);

            Assert.Single(recoveryPoint.VolumeImages);
            // Images still in progress or not started never reach the factory.
            Assert.Equal(new[] { "done" }, factory.Created.Select(x => x.VolumeImageId));
            Assert.Equal("rp-1", recoveryPoint.Id);
            Assert.Equal(dto.AgentId, recoveryPoint.AgentId);
            Assert.Equal(repositoryId, recoveryPoint.RepositoryId);
            // A point built from a cloud DTO counts as write-locked.
            Assert.True(recoveryPoint.IsWriteLocked);
            Assert.Throws<NotSupportedException>(() => recoveryPoint.AddImage(null));
        }

        /// <summary>
        /// Records each DTO it is given and returns null, so the test checks which DTOs were
        /// passed, not any image built from them.
        /// </summary>
        private sealed class RecordingVolumeImageFactory : ICloudVolumeImageFactory
        {
            public List<VolumeImageDto> Created { get; } = new List<VolumeImageDto>();

            public ICloudVolumeImage Create(Guid coreId, Guid agentId, ICloudRecoveryPoint cloudRecoveryPoint, VolumeImageDto volumeImageDto)
            {
                Created.Add(volumeImageDto);
                return null;
            }
        }
    }
}
