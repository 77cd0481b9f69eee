/*
 * Covers a transfer queue entry built from a transfer request: how its priority is clamped and
 * moved, how forced requests rank, how the Ended event reaches late subscribers, and what
 * ExtractInfo copies. Lower numbers rank higher here: a request at 0 clamps to MaxPriority and one
 * at 15 to MinPriority. A closing test checks SnapshotDays flag membership.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class TransferQueueEntryTests
    {
        /// <summary>
        /// Builds a request for a new agent id with no volumes; only the priority and the forced
        /// flag vary between tests.
        /// </summary>
        private static TransferRequest CreateRequest(int priority, bool isForced = false)
        {
            return new TransferRequest(Guid.NewGuid(), new VolumeNameCollection()) { Priority = priority, IsForced = isForced };
        }

        [Fact]
        public void NewEntryIsInQueueWithItsRequestsPriorityClampedToTheValidRange()
        {
            // Out-of-range priorities are pulled to the nearest end: 0 lies above the top and
            // becomes MaxPriority, and 15 lies below the bottom and becomes MinPriority.
            Assert.Equal(TransferQueueEntry.MaxPriority, new TransferQueueEntry(CreateRequest(0)).Priority);
            Assert.Equal(TransferQueueEntry.MinPriority, new TransferQueueEntry(CreateRequest(15)).Priority);

            var entry = new TransferQueueEntry(CreateRequest(5));
            Assert.Equal(5, entry.Priority);
            Assert.Equal(TransferQueueEntryStatus.InQueue, entry.Status);
        }

        [Fact]
        public void ChangingThePriorityMovesItWithinTheRange()
        {
            var entry = new TransferQueueEntry(CreateRequest(1));

            // Up from 1 leaves the priority at 1 and Down then gives 2, so a step moves by one and
            // stops at the top of the range.
            entry.ChangePriority(PriorityChangeType.Up);
            Assert.Equal(1, entry.Priority);

            entry.ChangePriority(PriorityChangeType.Down);
            Assert.Equal(2, entry.Priority);

            entry.ChangePriority(PriorityChangeType.Bottom);
            Assert.Equal(TransferQueueEntry.MinPriority, entry.Priority);

            entry.ChangePriority(PriorityChangeType.Top);
            Assert.Equal(TransferQueueEntry.MaxPriority, entry.Priority);
        }

        [Fact]
        public void AForcedRequestRanksAheadOfEveryUnforcedOne()
        {
            // Forcing wins over the numeric priority: a forced request at 5 gets a smaller actual
            // priority than an unforced one at 1.
            Assert.True(TransferQueueEntry.SelectActualPriorityFrom(CreateRequest(5, isForced: true))
                        < TransferQueueEntry.SelectActualPriorityFrom(CreateRequest(1)));
        }

        [Fact]
        public void AHandlerAddedAfterTheEntryEndedStillHearsOfIt()
        {
            var entry = new TransferQueueEntry(CreateRequest(5));
            entry.Status = TransferQueueEntryStatus.Completed;

            using (var ended = new ManualResetEventSlim())
            {
                // The handler is attached only after the entry has completed, yet it is still
                // called; the 10-second wait keeps a missed call from hanging the test.
                entry.Ended += (sender, args) => ended.Set();
                Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void ExtractedInfoCarriesTheRequestAndStatus()
        {
            var request = CreateRequest(3);
            request.RetryNumber = 2;
            var entry = new TransferQueueEntry(request) { LastError = new InvalidOperationException("boom") };

            var info = entry.ExtractInfo();

            Assert.Equal(entry.Id, info.TransferId);
            Assert.Equal(request.AgentId, info.AgentId);
            Assert.Equal(3, info.Priority);
            Assert.Equal(2, info.RetryCount);
            // No transfer job has run for this entry, so the info carries no job details.
            Assert.Null(info.TransferJobInfo);
            Assert.Equal("boom", info.LastError.Message);
        }

        [Fact]
        public void SnapshotDaysContainTheDaysWhoseFlagsAreSet()
        {
            // SnapshotDays is a flags value and Contains maps a DayOfWeek to its flag, so only
            // Monday and Saturday match.
            var days = SnapshotDays.Monday | SnapshotDays.Saturday;

            Assert.True(days.Contains(DayOfWeek.Monday));
            Assert.True(days.Contains(DayOfWeek.Saturday));
            Assert.False(days.Contains(DayOfWeek.Sunday));
        }
    }
}
