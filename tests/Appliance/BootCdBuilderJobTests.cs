/*
 * Tests the steps BootCdBuilderJob runs to build a boot ISO. Child jobs are faked: each request
 * the job sends to CreateJob is recorded in _created and each returned child fake in _children, in
 * creation order, so both lists index the same steps. Run invokes the job's non-public
 * JobActionInternal directly and synchronously, so a step's exception reaches the test. The tests
 * check the order and choice of steps, the output extensions, the final progress, and that a
 * failing step stops the build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BootCdBuilder;
using Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class BootCdBuilderJobTests : IDisposable
    {
        /// <summary>
        /// A unique temporary folder per test instance; Dispose removes it if the job created it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-bootcdjob-" + Guid.NewGuid().ToString("N"));
        private readonly List<BackgroundJobRequest> _created = new List<BackgroundJobRequest>();
        private readonly List<Fake<IChildBackgroundJob>> _children = new List<Fake<IChildBackgroundJob>>();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private BootCdBuilderJob CreateJob(bool ultraVnc)
        {
            // The output names come without ".iso" and with ".txt" so the tests can see the job
            // set ".iso" and replace the log extension with ".log".
            var job = new BootCdBuilderJob(new BootCdBuilderRequest
            {
                BuilderParams = new BootCdBuilderParams
                {
                    OutputIsoFile = Path.Combine(_folder, "iso", "boot"),
                    OutputLogFile = Path.Combine(_folder, "log", "boot.txt"),
                },
                NeedAddUltraVnc = ultraVnc,
            })
            {
                // Every CreateJob call records its request and hands back a new child fake, so
                // nothing real runs for any step.
                BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
                {
                    _created.Add((BackgroundJobRequest)args[0]);
                    var child = new Fake<IChildBackgroundJob>();
                    _children.Add(child);
                    return child.Object;
                }).Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
                StatusWriterFactory = new Fake<IStatusWriterFactory>().Returns("Create", new Fake<IStatusWriter>().Object).Object,
                WorkingPathsProviderFactory = new Fake<IWorkingPathsProviderFactory>()
                    .Returns("Create", new Fake<IWorkingPathsProvider>().Returns("get_UnpackedObnoriaDirectory", "pe").Object).Object,
                IsoDatabaseManager = new Fake<IIsoDatabaseManager>().Object,
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            // Initialize is called before the action is run, as in the other job tests here.
            job.Initialize();
            return job;
        }

        private static void Run(BootCdBuilderJob job)
        {
            // JobActionInternal is a non-public instance property, so it is read by reflection,
            // cast to Action and called on the test thread.
            var action = (Action)typeof(BootCdBuilderJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void TheStepsRunInOrderAndTheIsoGetsItsExtension()
        {
            var job = CreateJob(ultraVnc: false);

            Run(job);

            // "boot" becomes "boot.iso" and "boot.txt" becomes "boot.log".
            Assert.Equal(Path.Combine(_folder, "iso", "boot.iso"), job.Request.BuilderParams.OutputIsoFile);
            Assert.Equal(Path.Combine(_folder, "log", "boot.log"), job.Request.BuilderParams.OutputLogFile);
            Assert.True(Directory.Exists(Path.Combine(_folder, "iso")));
            Assert.IsType<ExpandObnoriaImageJobRequest>(_created.First());
            Assert.IsType<DeleteBootCdTemporaryFilesJobRequest>(_created.Last());
            Assert.Empty(_created.OfType<AddUltraVncJobRequest>());
            // The step that creates the ISO writes to the corrected ".iso" path.
            Assert.Equal(Path.Combine(_folder, "iso", "boot.iso"), _created.OfType<CreateIsoJobRequest>().Single().DestinationIso);
            // Every child that was created was also started.
            Assert.All(_children, child => Assert.Contains("StartJob", child.Calls));
            Assert.Equal(100UL, (ulong)job.Progress);
        }

        [Fact]
        public void UltraVncIsConfiguredOnlyWhenAsked()
        {
            var job = CreateJob(ultraVnc: true);

            Run(job);

            Assert.Single(_created.OfType<AddUltraVncJobRequest>());
        }

        [Fact]
        public void ExternalToolsAreCopiedOnlyWhenAsked()
        {
            var job = CreateJob(ultraVnc: false);

            Run(job);

            // With the default request no copy step carries the Far Manager summary.
            Assert.DoesNotContain(_created.OfType<CopyFilesJobRequest>(), r => r.Summary == BootCdBuilderLocalization.CopyingFarManagerApplication);
        }

        [Fact]
        public void AFailedStepStopsTheBuildBeforeTheLaterSteps()
        {
            var job = CreateJob(ultraVnc: false);
            // The second child's Wait is made to throw once it exists (Count reaches 2, so Last is
            // index 1); a third child at index 2 must still be created but never started.
            var failingAt = 2;
            // The original builder fake is kept and wrapped, so requests and children are still
            // recorded in _created and _children.
            var builder = job.BackgroundJobInstanceBuilder;
            job.BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                var child = (IChildBackgroundJob)builder.CreateJob((BackgroundJobRequest)args[0]);
                if (_children.Count == failingAt)
                {
                    _children.Last().On("Wait", _ => { throw new InvalidOperationException("imagex failed"); });
                }

                return child;
            }).Object;

            // The exception from Wait comes out of the job's action unchanged in type.
            Assert.Throws<InvalidOperationException>(() => Run(job));

            Assert.DoesNotContain("StartJob", _children[failingAt].Calls);
            // A stopped build never reaches 100 percent.
            Assert.NotEqual(100UL, (ulong)job.Progress);
        }
    }
}
