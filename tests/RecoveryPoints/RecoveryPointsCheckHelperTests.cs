/*
 * Checks how the helper trims the requested check targets when volume images sit under locked
 * encryption keys. The key service fake reports a key as locked only when its id is "locked", so
 * images with a null or other key id count as readable. Each Adjust call builds a new helper over
 * the shared fakes with a new job id. The event fake's call log shows how many skipped checks were
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RecoveryPointsCheckHelperTests
    {
        /// <summary>
        /// These are the three targets that the tests start from.
        /// </summary>
        private const RecoveryPointsCheckTargets AllThree = RecoveryPointsCheckTargets.Integrity | RecoveryPointsCheckTargets.CheckSum | RecoveryPointsCheckTargets.MountVolume;

        private readonly Fake<IEncryptionKeyService> _keys = new Fake<IEncryptionKeyService>();
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();

        public RecoveryPointsCheckHelperTests()
        {
            _keys.On("GetKeyInfo", args => new EncryptionKeyInfo { IsLocked = (string)args[0] == "locked" });
        }

        private static IVolumeImage Image(string keyId)
        {
            return new Fake<IVolumeImage>()
                .Returns("get_EncryptionKeyId", keyId)
                .Returns("get_VolumeDisplayName", "C:")
                .Object;
        }

        private RecoveryPointsCheckTargets Adjust(RecoveryPointsCheckTargets targets, params IVolumeImage[] images)
        {
            return new RecoveryPointsCheckHelper(_keys.Object, _events.Object).AdjustRecoveryPointsCheckTargetsBeforeRunningJob(Guid.NewGuid(), images, targets);
        }

        [Fact]
        public void ImagesAllUnderLockedKeysLoseTheChecksThatDecrypt()
        {
            var targets = Adjust(AllThree, Image("locked"), Image("locked"));

            // With every image locked, Integrity and CheckSum are dropped and MountVolume stays.
            Assert.Equal(RecoveryPointsCheckTargets.MountVolume, targets);
            // Two images and two dropped targets here give two events.
            Assert.Equal(2, _events.Calls.Count(x => x == "GenerateEvent"));
        }

        [Fact]
        public void OneImageReadableKeepsEveryTarget()
        {
            // One image with no key or with an unlocked key is enough to keep every target, and
            // nothing is reported.
            Assert.Equal(AllThree, Adjust(AllThree, Image("locked"), Image(null)));
            Assert.Equal(AllThree, Adjust(AllThree, Image("locked"), Image("open")));
            Assert.DoesNotContain("GenerateEvent", _events.Calls);
        }

        [Fact]
        public void OnlyTheRequestedSkippedCheckIsReported()
        {
            var targets = Adjust(RecoveryPointsCheckTargets.CheckSum | RecoveryPointsCheckTargets.CheckRead, Image("locked"));

            // CheckRead is kept under a locked key, while the requested CheckSum is dropped.
            Assert.Equal(RecoveryPointsCheckTargets.CheckRead, targets);
            // Integrity was not requested, so its removal raises no event; only CheckSum is
            // reported.
            Assert.Single(_events.Calls, x => x == "GenerateEvent");
        }
    }
}
