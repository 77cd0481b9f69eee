/*
 * Builds a boot ISO end to end inside a started Core and checks that the build fails at the
 * packing step when the Windows PE tools are absent. The test resolves the service from the
 * container and starts the build with default output paths. It then finds the job by id and polls
 * it until it is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Service;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class BootCdBuilderServiceTests
    {
        [Fact]
        public void StartedCoreBuildsABootCdWithAPackStepAndFailsItForWantOfTheWindowsPeTools()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IBootCdBuilderService>();
                var info = service.StartBuildingIso(new BootCdBuilderRequest
                {
                    BuilderParams = new BootCdBuilderParams
                    {
                        OutputIsoFile = Path.Combine(service.DefaultOutputPath, "boot.iso"),
                        OutputLogFile = Path.Combine(service.DefaultOutputPath, "boot.log"),
                    },
                });
                var job = (BootCdBuilderJob)Container.Current.Resolve<IBackgroundJobService>().BackgroundJobsProvider.FindById(info.Id);
                // Polls every 100 ms for at most 30 seconds, about 300 checks. If the job is still
                // running at the deadline, the status assertion below fails instead of the test
                // hanging.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!job.IsDone && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                try
                {
                    Assert.Equal(JobStatus.Failed, job.Status);
                    Assert.Contains(service.GetBuildingIsoJobInfo.ChildJobsInfo, child => child.JobType == BackgroundJobType.PackObnoriaImage);
                    var error = job.FailureReasonException;
                    // Each job layer may wrap the failure, so the innermost exception is taken for
                    // the message check.
                    while (error.InnerException != null)
                    {
                        error = error.InnerException;
                    }

                    Assert.Equal("Could not find file '" + job.WorkingPathsProvider.ObnoriaImagePath + "'.", error.Message);
                }
                finally
                {
                    // The finally block runs even when an assertion fails, so the build's
                    // temporary directory does not outlive the test.
                    if (Directory.Exists(job.WorkingPathsProvider.TempDirectory))
                    {
                        Directory.Delete(job.WorkingPathsProvider.TempDirectory, true);
                    }
                }
            });
        }
    }
}

