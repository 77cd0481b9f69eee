/*
 * Tests that RestoreProvisioningJob restores the appliance configuration through one child job
 * created from its request's repository volume mount points. CreateJob injects a job builder fake
 * that records every request and always returns the same child fake, then initializes the job. Run
 * reads the non-public JobActionInternal delegate by reflection and invokes it on the test thread,
 * so any exception reaches the test directly. The tests check the child request, the
 * start-then-wait order, a throw before any child exists when no volumes are given, and
 * cancellation with the original error when the wait fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Appliance.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class RestoreProvisioningJobTests
    {
        /// <summary>
        /// Collects every request passed to CreateJob, across the whole test.
        /// </summary>
        private readonly List<BackgroundJobRequest> _created = new List<BackgroundJobRequest>();
        /// <summary>
        /// One child fake serves every created job, and it records the names of methods called on
        /// it.
        /// </summary>
        private readonly Fake<IChildBackgroundJob> _child = new Fake<IChildBackgroundJob>();

        private RestoreProvisioningJob CreateJob(List<string> mountPoints)
        {
            var job = new RestoreProvisioningJob(new RestoreProvisioningJobRequest { RepositoryVolumeMountPoints = mountPoints })
            {
                BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>()
                    .On("CreateJob", args => { _created.Add((BackgroundJobRequest)args[0]); return _child.Object; }).Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();
            return job;
        }

        private static void Run(RestoreProvisioningJob job)
        {
            // Reads the job's action delegate from its non-public instance property, then invokes
            // it below.
            var action = (Action)typeof(RestoreProvisioningJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void TheConfigurationIsRestoredByOneChildJobFromTheGivenVolumes()
        {
            var job = CreateJob(new List<string> { @"E:\", @"F:\" });

            Run(job);

            var request = Assert.IsType<RestoreApplianceConfigurationJobRequest>(Assert.Single(_created));
            Assert.Equal(new[] { @"E:\", @"F:\" }, request.RepositoryVolumeMountPoints);
            Assert.Same(job, request.ParentBackgroundJob);
            Assert.Same(_child.Object, Assert.Single(job.ChildJobs));
            // Only StartJob and Wait are kept from the calls, and each must occur once, StartJob
            // first.
            Assert.Equal(new[] { "StartJob", "Wait" }, _child.Calls.Where(c => c == "StartJob" || c == "Wait"));
        }

        [Fact]
        public void WithoutRepositoryVolumesNoChildIsCreated()
        {
            var job = CreateJob(new List<string>());

            // An empty mount point list throws InvalidOperationException, and _created stays
            // empty.
            Assert.Throws<InvalidOperationException>(() => Run(job));

            Assert.Empty(_created);
        }

        [Fact]
        public void AFailedRestoreCancelsTheChildAndFailsTheJob()
        {
            // A failing Wait makes the restore fail after the child has started.
            _child.On("Wait", _ => { throw new InvalidOperationException("backup file unreadable"); });
            var job = CreateJob(new List<string> { @"E:\" });

            var error = Assert.Throws<InvalidOperationException>(() => Run(job));

            // The same message shows the child's exception is rethrown as is, not wrapped.
            Assert.Equal("backup file unreadable", error.Message);
            // The failed job must have cancelled its child.
            Assert.Contains("Cancel", _child.Calls);
        }
    }
}
