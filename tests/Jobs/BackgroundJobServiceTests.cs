/*
 * Checks whether the job service starts a newly pushed job or blocks it. The organizer fake lists
 * one running job, with it and the queued job as active. The builder returns the queued job for
 * any request, and the rules fake answers with the compatibility info under test. With no info the
 * queued job must be started; with a refusing info it must instead be blocked by the running job
 * with the info's message. Configuration lives in a temp folder removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class BackgroundJobServiceTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance for the configuration service.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-jobs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void QueuedJobStartsWhenTheRulesFindNoConflict()
        {
            var running = Job("running", true);
            var queued = Job("queued", false);

            Push(running, queued, null);

            // A null compatibility info means no conflict, so StartJob must be called on the
            // queued job.
            Assert.Contains(queued.Calls, c => c.Key == "StartJob");
            Assert.DoesNotContain(queued.Calls, c => c.Key == "SetBlocked");
        }

        [Fact]
        public void QueuedJobWaitsForAnIncompatibleRunningJob()
        {
            var running = Job("running", true);
            var queued = Job("queued", false);

            // A rule that finds a conflict returns an info with its reason (and no rule kind).
            Push(running, queued, new JobsCompatibilityInfo(false, "Cannot run the same mountability check."));

            Assert.DoesNotContain(queued.Calls, c => c.Key == "StartJob");
            var blocked = queued.Calls.Single(c => c.Key == "SetBlocked");
            // SetBlocked's first argument is the blocking job and its second is the reason text
            // taken from the info.
            Assert.Same(running.Object, blocked.Value[0]);
            Assert.Equal("Cannot run the same mountability check.", blocked.Value[1]);
        }

        private void Push(InterfaceFake<IBackgroundJob> running, InterfaceFake<IBackgroundJob> queued, JobsCompatibilityInfo compatibility)
        {
            var organizer = new InterfaceFake<IBackgroundJobsOrganizer>()
                .On("get_RunningJobs", _ => new List<IBackgroundJob> { running.Object })
                .On("get_ActiveJobs", _ => new List<IBackgroundJob> { running.Object, queued.Object });
            // Every CreateJob call yields the queued fake, whatever request is pushed.
            var builder = new InterfaceFake<IBackgroundJobInstanceBuilder>().On("CreateJob", _ => queued.Object);
            var rules = new InterfaceFake<IBackgroundJobsCompatibilityRulesStorage>().On("SelectJobsCompatibilityInfo", _ => compatibility);

            // Only the organizer, builder, rules and configuration are supplied; the rest stay
            // null.
            var service = new BackgroundJobService(null, null, organizer.Object, builder.Object, rules.Object,
                new ConfigurationService(_folder), null, null, null, null, null);

            service.PushJobToStart(new SampleRequest());
        }

        /// <summary>
        /// Each fake answers with a fixed id, name, job type and started flag, and the current time
        /// as creation time; HasStarted is what separates running from queued.
        /// </summary>
        private static InterfaceFake<IBackgroundJob> Job(string name, bool started)
        {
            var id = Guid.NewGuid();
            return new InterfaceFake<IBackgroundJob>()
                .On("get_Id", _ => id)
                .On("get_JobLoggingName", _ => name)
                .On("get_HasStarted", _ => started)
                .On("get_JobType", _ => BackgroundJobType.CollectServerLogs)
                .On("get_CreationTime", _ => DateTime.UtcNow);
        }

        [DataContract]
        private class SampleRequest : BackgroundJobRequest
        {
        }
    }
}
