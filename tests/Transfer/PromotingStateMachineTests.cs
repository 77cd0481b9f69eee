/*
 * Feeds PromotingStateMachine.Go an existing queue entry together with a new request for it, and
 * checks the resulting token. Every request comes from Request with priority 5, so the tests
 * differ only in the flags set on the new request and in whether the entry is queued or in
 * progress. The token's To holds the combined PromotingTypes flags. A request that cannot be
 * applied gives a CannotBePromoted token, which is compared by value.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A new transfer request for a machine that already has one queued or running promotes the
    /// existing entry instead of queueing a second transfer.
    /// </summary>
    public class PromotingStateMachineTests
    {
        private static TransferRequest Request()
        {
            // The entry's request and the new request both have priority 5, yet every flag set
            // expected below includes PriorityUp.
            return new TransferRequest(Guid.NewGuid(), new VolumeNameCollection()) { Priority = 5 };
        }

        [Fact]
        public void QueuedEntryTakesOnWhatTheNewRequestAdds()
        {
            var queued = new TransferQueueEntry(Request());
            var request = Request();
            request.IsForced = true;
            request.IsBaseImage = true;
            // Forced, base image and a log truncation target each add one flag. Together with
            // PriorityUp, the four flags are OR-ed into To.
            request.LogTruncationTargets = TargetComponentTypes.Sql;

            var token = new PromotingStateMachine().Go(queued, request);

            Assert.Equal(
                PromotingTypes.Forced | PromotingTypes.BaseImage | PromotingTypes.SqlLogTruncation | PromotingTypes.PriorityUp,
                token.To);
        }

        [Fact]
        public void RunningEntryOnlyGetsAHigherPriorityForTheSameRequest()
        {
            // InProgress is the state that narrows what a new request may add.
            var running = new TransferQueueEntry(Request()) { Status = TransferQueueEntryStatus.InProgress };

            Assert.Equal(PromotingTypes.PriorityUp, new PromotingStateMachine().Go(running, Request()).To);
        }

        [Fact]
        public void RunningEntryCannotTakeABaseImageOrLogTruncationAnyMore()
        {
            var running = new TransferQueueEntry(Request()) { Status = TransferQueueEntryStatus.InProgress };
            var baseImage = Request();
            baseImage.IsForced = true;
            baseImage.IsBaseImage = true;
            var truncation = Request();
            truncation.LogTruncationTargets = TargetComponentTypes.Exchange;

            // Against a running entry, a base image or a log truncation target gives the
            // CannotBePromoted token, not a flag set that leaves those flags out.
            Assert.Equal(new PromotingToken.CannotBePromoted(), new PromotingStateMachine().Go(running, baseImage));
            Assert.Equal(new PromotingToken.CannotBePromoted(), new PromotingStateMachine().Go(running, truncation));
        }

        [Fact]
        public void ARetryDoesNotPromoteAForcedEntry()
        {
            var forced = Request();
            forced.IsForced = true;
            var queued = new TransferQueueEntry(forced);
            var retry = Request();
            // The queued entry is already forced. The retry, with RetryNumber 1 and not forced
            // itself, leaves only PriorityUp.
            retry.RetryNumber = 1;

            Assert.Equal(PromotingTypes.PriorityUp, new PromotingStateMachine().Go(queued, retry).To);
        }
    }
}
