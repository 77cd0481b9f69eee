/*
 * Unit-tests JobStatusesHelper and BackgroundJobKindHelper as static calls, without a running
 * Core. The tests cover turning status flags into task continuation options, flags into statuses
 * and back, whether flags name a final status, and kind flags into kinds. Flags combine bitwise,
 * as in Succeeded | Cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class JobStatusesHelperTests
    {
        [Fact]
        public void ContinuationOnFailureRunsOnlyOnFaultedTasks()
        {
            var options = JobStatusesHelper.GetContinuationOptionsFromFlags(JobStatusFlags.Failed);

            // Failed maps to OnlyOnFaulted, so such a continuation runs only after a task that
            // threw.
            Assert.Equal(TaskContinuationOptions.OnlyOnFaulted, options);
        }

        [Fact]
        public void ContinuationOnNonFinalStatusIsRejected()
        {
            // Running is not a final status, so no continuation option fits it and the call throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => JobStatusesHelper.GetContinuationOptionsFromFlags(JobStatusFlags.Running));
        }

        [Fact]
        public void FlagsAndStatusesConvertBothWays()
        {
            var statuses = JobStatusesHelper.GetStatusesFromFlags(JobStatusFlags.Succeeded | JobStatusFlags.Cancelled).ToList();

            Assert.Contains(JobStatus.Success, statuses);
            Assert.Contains(JobStatus.Canceled, statuses);
            Assert.DoesNotContain(JobStatus.Failed, statuses);
            // Converting back gives exactly the two starting flags, so this pair survives the
            // round trip unchanged.
            Assert.Equal(JobStatusFlags.Succeeded | JobStatusFlags.Cancelled, JobStatusesHelper.GetFlagsFromStatuses(statuses));
            Assert.True(JobStatusesHelper.HasFinalStatus(JobStatusFlags.Failed));
            Assert.False(JobStatusesHelper.HasFinalStatus(JobStatusFlags.Queued));
        }

        [Fact]
        public void KindFlagsGiveTheKindsOfTheSameName()
        {
            // Two flags give exactly two kinds; the count check rules out any extra kind.
            var kinds = BackgroundJobKindHelper.GetKindsFromFlags(BackgroundJobKindFlags.Agent | BackgroundJobKindFlags.Auxiliary).ToList();

            Assert.Equal(2, kinds.Count);
            Assert.Contains(BackgroundJobKind.Agent, kinds);
            Assert.Contains(BackgroundJobKind.Auxiliary, kinds);
        }
    }
}
