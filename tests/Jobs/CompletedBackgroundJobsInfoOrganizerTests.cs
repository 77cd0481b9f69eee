/*
 * Checks the in-memory list of finished jobs. It is ordered by creation time whatever the order of
 * Add, finds jobs by id, and drops jobs created before a cutoff. The tests treat RemoveById as
 * marking a job persisted to history while it stays in AllJobsInfo. When Add takes the list over
 * MaximumCompletedJobs, persisted jobs are trimmed from the oldest, stopping at the first one not
 * yet persisted.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class CompletedBackgroundJobsInfoOrganizerTests
    {
        /// <summary>
        /// A fixed UTC start; each job's minute offset gives its creation time.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void FinishedJobsAreKeptInCreationOrderAndOldOnesCanBeRemoved()
        {
            var organizer = new CompletedBackgroundJobsInfoOrganizer(null);
            var second = Job(2);
            var first = Job(1);
            var third = Job(3);

            organizer.Add(second);
            organizer.Add(third);
            organizer.Add(first);

            Assert.Equal(new[] { first.Id, second.Id, third.Id }, organizer.AllJobsInfo.Select(x => x.Id));
            Assert.Same(second, organizer.FindById(second.Id));

            // Cutoff at minute 3: jobs at minutes 1 and 2 go and the one at minute 3 stays, so the
            // cutoff itself is kept.
            organizer.RemoveOlderThan(Start.AddMinutes(3));

            Assert.Equal(new[] { third.Id }, organizer.AllJobsInfo.Select(x => x.Id));
        }

        [Fact]
        public void PersistedJobsAboveTheLimitAreDropped()
        {
            var organizer = new CompletedBackgroundJobsInfoOrganizer(null);
            // Select(Job) turns indexes 0 to MaximumCompletedJobs - 1 into jobs created at those
            // minutes.
            var jobs = Enumerable.Range(0, CompletedBackgroundJobsInfoOrganizer.MaximumCompletedJobs).Select(Job).ToList();
            foreach (var job in jobs)
            {
                organizer.Add(job);
                organizer.RemoveById(job.Id);
            }

            var newest = Job(1000);
            // One over the limit: the oldest persisted job, at minute 0, is trimmed, leaving
            // exactly the maximum.
            organizer.Add(newest);

            Assert.Equal(CompletedBackgroundJobsInfoOrganizer.MaximumCompletedJobs, organizer.AllJobsInfo.Count());
            Assert.DoesNotContain(organizer.AllJobsInfo, x => x.Id == jobs[0].Id);
            Assert.Contains(organizer.AllJobsInfo, x => x.Id == newest.Id);
        }

        [Fact]
        public void JobsNotYetInTheHistoryAreNeverDropped()
        {
            var organizer = new CompletedBackgroundJobsInfoOrganizer(null);
            // Two over the limit with nothing persisted yet, so nothing may be trimmed.
            var count = CompletedBackgroundJobsInfoOrganizer.MaximumCompletedJobs + 2;
            var jobs = Enumerable.Range(0, count).Select(Job).ToList();
            foreach (var job in jobs)
            {
                organizer.Add(job);
            }

            // Only the oldest job is persisted: trimming stops at the next one, so one job goes.
            organizer.RemoveById(jobs[0].Id);
            // count + 1 jobs before trimming; dropping the persisted jobs[0] brings it back to
            // count, still two over the limit.
            organizer.Add(Job(1000));

            Assert.Equal(count, organizer.AllJobsInfo.Count());
            Assert.DoesNotContain(organizer.AllJobsInfo, x => x.Id == jobs[0].Id);
            Assert.Contains(organizer.AllJobsInfo, x => x.Id == jobs[1].Id);
        }

        private static BackgroundJobInfo Job(int minute)
        {
            // Success status makes it a finished job.
            return new BackgroundJobInfo { Id = Guid.NewGuid(), CreationTime = Start.AddMinutes(minute), Status = JobStatus.Success };
        }
    }
}
