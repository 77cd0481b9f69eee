/*
 * Checks how the lock container counts purpose flags. Adding and then removing the same combined
 * flags leaves it unlocked. Removing from an empty container returns 0 and leaves the count where
 * later adds still register.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class VolumeImageLockContainerTests
    {
        [Fact]
        public void LockIsHeldUntilItIsRemoved()
        {
            using (var container = new VolumeImageLockContainer())
            {
                // Read combined with Export counts as a read lock but not as a write lock, as the
                // asserts after it show.
                container.Add(VolumeImageLockPurposeFlags.Read | VolumeImageLockPurposeFlags.Export);

                Assert.True(container.IsLocked);
                Assert.True(container.IsAnyReadLocked);
                Assert.False(container.IsAnyWriteLocked);

                container.Remove(VolumeImageLockPurposeFlags.Read | VolumeImageLockPurposeFlags.Export);

                Assert.False(container.IsLocked);
            }
        }

        [Fact]
        public void ExtraRemoveDoesNotGoBelowZero()
        {
            using (var container = new VolumeImageLockContainer())
            {
                // Nothing is held, so the removal reports 0; the Add after it must still show a
                // write lock, so the count was not pushed below zero.
                Assert.Equal(0, container.Remove(VolumeImageLockPurposeFlags.Write));
                container.Add(VolumeImageLockPurposeFlags.Write);

                Assert.True(container.IsAnyWriteLocked);
            }
        }
    }
}
