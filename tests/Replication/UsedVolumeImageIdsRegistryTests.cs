/*
 * Tests UsedVolumeImageIdsRegistry, which holds a set of volume image ids for a caller until the
 * returned disposable is disposed. RegisterOrThrow fails with VolumeImageAlreadyUsedException when
 * any requested id is already held. RegisterOrWait blocks until the ids are free or its token is
 * cancelled. Disjoint ids never block each other, and a cancelled wait must leave no ids held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Implementation.GlobalSync;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class UsedVolumeImageIdsRegistryTests : IDisposable
    {
        private readonly UsedVolumeImageIdsRegistry _registry = new UsedVolumeImageIdsRegistry();

        public void Dispose()
        {
            _registry.Dispose();
        }

        [Fact]
        public void ImageHeldBySyncCannotBeTakenUntilReleased()
        {
            var disposer = _registry.RegisterOrThrow(new[] { "image-1", "image-2" });

            // image-2 overlaps the held pair, and one shared id is enough for a refusal.
            Assert.Throws<VolumeImageAlreadyUsedException>(() => _registry.RegisterOrThrow(new[] { "image-2" }));

            disposer.Dispose();
            using (_registry.RegisterOrThrow(new[] { "image-2" }))
            {
            }
        }

        [Fact]
        public void OtherImagesStayFreeWhileSomeAreHeld()
        {
            using (_registry.RegisterOrThrow(new[] { "image-1" }))
            using (_registry.RegisterOrThrow(new[] { "image-3" }))
            {
            }
        }

        [Fact]
        public void WaitingRegistrationCompletesWhenTheHolderReleases()
        {
            var holder = _registry.RegisterOrThrow(new[] { "image-1" });

            var waiting = Task.Run(() => _registry.RegisterOrWait(new[] { "image-1" }, CancellationToken.None));
            // No completion within 200 ms shows that the waiter is blocked rather than failed.
            Assert.False(waiting.Wait(200));

            holder.Dispose();

            // Releasing the holder must let the waiter finish within 5 seconds; the registration
            // it obtained is then released as well.
            Assert.True(waiting.Wait(5000));
            waiting.Result.Dispose();
        }

        [Fact]
        public void CancelledWaitLeavesNothingRegistered()
        {
            var holder = _registry.RegisterOrThrow(new[] { "image-1" });
            // The token cancels after 100 ms while image-1 is still held.
            using (var cancellation = new CancellationTokenSource(100))
            {
                Assert.ThrowsAny<OperationCanceledException>(() => _registry.RegisterOrWait(new[] { "image-1" }, cancellation.Token));
            }

            holder.Dispose();
            // This succeeds only if the cancelled wait left image-1 unregistered.
            using (_registry.RegisterOrThrow(new[] { "image-1" }))
            {
            }
        }
    }
}
