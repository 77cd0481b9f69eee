/*
 * Checks the volume image id generator: an id built in the 60X form from repository, agent and
 * volume ids and a number is valid, and converting it gives the 53X id of the same volume and
 * number. Text that is no id is not valid.
 */
using System;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class VolumeImageIdGeneratorTests
    {
        [Fact]
        public void IdOfCurrentFormatTurnsIntoTheOldestFormat()
        {
            var repositoryId = Guid.NewGuid();
            var agentId = Guid.NewGuid();
            var volumeId = Guid.NewGuid();

            var id = VolumeImageIdGenerator.GenerateVolumeImageIdFor60X(repositoryId, agentId, volumeId, 7);

            Assert.True(VolumeImageIdGenerator.IsValidFormat(id));
            // Only the volume id and the number carry over, so the repository and agent ids are
            // dropped by the conversion.
            Assert.Equal(VolumeImageIdGenerator.GenerateVolumeImageIdFor53X(volumeId, 7), VolumeImageIdGenerator.ConvertTo53XFormat(id));
        }

        [Fact]
        public void TextThatIsNoVolumeImageIdIsNotValid()
        {
            Assert.False(VolumeImageIdGenerator.IsValidFormat("not an id"));
        }
    }
}
