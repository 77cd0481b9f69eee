/*
 * Tests AgentVolumesCheckDiskJob with collaborators built by Fake. The first test reads the job
 * body through the non-public JobActionInternal property and runs it on the test thread. It checks
 * that one failing volume is reported by name only after all volumes were checked. The second test
 * starts the job normally and cancels it from inside the settings lookup, before any volume is
 * touched.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The check disk of the volume images of a machine's recovery points.
    /// </summary>
    public class AgentVolumesCheckDiskJobTests
    {
        [Fact]
        public void AFailingVolumeFailsTheJobByNameAfterEveryVolumeWasChecked()
        {
            // Each image uses its drive name as both display name and Id.
            var images = new[] { "C:", "D:", "E:" }
                .Select(name => new Fake<IVolumeImage>().Returns("get_VolumeDisplayName", name).Returns("get_Id", name).Object).ToList();
            // A ConcurrentBag is used because CheckDisk may be called from worker threads. Its
            // order is not fixed, so the names are sorted before comparing.
            var checkedNames = new ConcurrentBag<string>();
            var helper = new Fake<ICheckJobHelper>().On("CheckDisk", args =>
            {
                var image = (IVolumeImage)args[0];
                checkedNames.Add(image.VolumeDisplayName);
                if (image.VolumeDisplayName == "D:")
                {
                    // Only D: fails, with the other volumes on either side of it.
                    throw new InvalidOperationException("chkdsk found errors it can't repair");
                }

                return null;
            });
            var request = new AgentVolumesCheckDiskJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object,
            };
            request.VolumeImages.AddRange(images);
            var job = new AgentVolumesCheckDiskJob(request)
            {
                CheckHelperFactory = new Fake<ICheckJobHelperFactory>().Returns("Create", helper.Object).Object,
                RecoveryPointsService = new Fake<IRecoveryPointsService>()
                    .Returns("GetRecoveryPointsCheckSettings", new RecoveryPointsCheckSettings { MaxParallelStreamsForCheckDiskCheck = 1 }).Object,
                AgentsProvider = new Fake<IAgentsProvider>().Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            // Initialize runs before JobActionInternal is read.
            job.Initialize();

            // The property returns an Action. Invoking it runs the job body directly, without
            // StartJob.
            var run = (Action)typeof(AgentVolumesCheckDiskJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            var error = Assert.Throws<RecoveryPointCheckException>(run);

            // All three volumes were checked even though D: threw.
            Assert.Equal(new[] { "C:", "D:", "E:" }, checkedNames.OrderBy(x => x));
            Assert.Contains("D:", error.Message);
            Assert.DoesNotContain("E:", error.Message);
            // Progress counts every checked volume, including the failed one.
            Assert.Equal(3UL, job.Progress);
        }

        [Fact]
        public void ACheckDiskCancelledBeforeItReachedTheVolumesMarksNoneOfThem()
        {
            var image = new Fake<IVolumeImage>().Returns("get_VolumeDisplayName", "C:").Returns("get_Id", "C:").Object;
            var helper = new Fake<ICheckJobHelper>();
            var cancellation = new CancellationTokenSource();
            var agentId = Guid.NewGuid();
            var agents = new Replay.Core.Implementation.Agents.AgentsDictionary<IProtectedAgent>();
            agents.Add(new Fake<IProtectedAgent>().Returns("get_Id", agentId).Object);
            var request = new AgentVolumesCheckDiskJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", cancellation.Token).Object,
            };
            request.AgentIds.Add(agentId);
            request.VolumeImages.Add(image);
            var job = new AgentVolumesCheckDiskJob(request)
            {
                CheckHelperFactory = new Fake<ICheckJobHelperFactory>().Returns("Create", helper.Object).Object,
                RecoveryPointsService = new Fake<IRecoveryPointsService>().On("GetRecoveryPointsCheckSettings", _ =>
                {
                    // Cancelling inside the settings lookup places the cancellation after the job
                    // started but before it reached any volume.
                    cancellation.Cancel();
                    return new RecoveryPointsCheckSettings { MaxParallelStreamsForCheckDiskCheck = 1 };
                }).Object,
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_ProtectedAgents", agents).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
                BackgroundJobEventGenerator = new Fake<Replay.Core.Implementation.BackgroundJobs.EventsGeneration.IBackgroundJobEventGenerator>().Object,
            };
            job.Initialize();

            job.StartJob();
            // Wait must fail, and any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => ((IProlongedAction)job).Wait());

            Assert.Equal(Replay.Reporting.Contracts.JobStatus.Canceled, job.Status);
            // helper.Calls lists the names of methods called on the helper. Neither a check nor a
            // state change reached the volume.
            Assert.DoesNotContain("CheckDisk", helper.Calls);
            Assert.DoesNotContain("SetVolumeState", helper.Calls);
        }
    }
}
