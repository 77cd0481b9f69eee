/*
 * Runs single boot-CD build steps directly, without a job scheduler: the step that writes the
 * network settings as a registry file and the step that packs the image. Parent supplies a fake
 * parent job with no cancellation and a shared fake status writer. Run reads each job's non-public
 * JobActionInternal delegate by reflection and calls it on the test thread, so exceptions reach
 * the assertions unwrapped. Each job gets its IO, rate-calculator and, for packing, process-runner
 * dependencies as properties before Initialize. The packing tool is not launched, because the
 * runner factory is a fake that only records the start info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class BootCdBuildStepsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-bootcd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every job built through Parent shares this writer, so a test can check that a step
        /// reported status through it.
        /// </summary>
        private readonly Fake<IStatusWriter> _statusWriter = new Fake<IStatusWriter>();

        public BootCdBuildStepsTests()
        {
            // The folder is created up front because the steps write into it, so Dispose can
            // delete it without checking first.
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private IBootCdBuilderJob Parent()
        {
            return new Fake<IBootCdBuilderJob>()
                .Returns("get_CancellationToken", CancellationToken.None)
                .Returns("get_StatusWriter", _statusWriter.Object).Object;
        }

        private static void Run(object job)
        {
            var action = (Action)job.GetType()
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            // Runs the whole step synchronously, so its output file and Progress are final when
            // the call returns.
            action();
        }

        [Fact]
        public void TheNetworkSettingsAreWrittenAsARegistryFileForThePeImage()
        {
            var regFile = Path.Combine(_folder, "network.reg");
            var job = new CreateNetworkSettingsRegistryFileJob(new CreateNetworkSettingsRegistryFileJobRequest
            {
                ParentBackgroundJob = Parent(),
                IpAddress = "10.0.0.5",
                SubnetMask = "255.255.255.0",
                DefaultGateway = "10.0.0.1",
                DnsServer = "10.0.0.2",
                RegFilePath = regFile,
                Summary = "network",
            })
            {
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            // Each test here calls Initialize after setting the dependency properties and before
            // Run.
            job.Initialize();

            Run(job);

            // The test checks only the header line, two of the four settings, completion at 100
            // and at least one status write.
            var lines = File.ReadAllLines(regFile);
            Assert.Equal("Windows Registry Editor Version 5.00", lines[0]);
            Assert.Contains("\"network_ip_address\"=\"10.0.0.5\"", lines);
            Assert.Contains("\"network_dns_server\"=\"10.0.0.2\"", lines);
            Assert.Equal(100UL, (ulong)job.Progress);
            Assert.Contains("WriteStatus", _statusWriter.Calls);
        }

        [Fact]
        public void AnUnwritableRegistryFileFailsTheStep()
        {
            var job = new CreateNetworkSettingsRegistryFileJob(new CreateNetworkSettingsRegistryFileJobRequest
            {
                ParentBackgroundJob = Parent(),
                RegFilePath = Path.Combine(_folder, "missing", "network.reg"),
            })
            {
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();

            Assert.Throws<DirectoryNotFoundException>(() => Run(job));
            Assert.NotEqual(100UL, (ulong)job.Progress);
        }

        private PackObnoriaImageJob PackJob(string imagex, List<ProcessStartInfo> started)
        {
            var job = new PackObnoriaImageJob(new PackObnoriaImageJobRequest
            {
                ParentBackgroundJob = Parent(),
                ImagexToolPath = imagex,
                SourceDirectory = Path.Combine(_folder, "pe"),
                DestinationObnoria = Path.Combine(_folder, "iso", "sources", "boot.obnoria"),
                ImageName = "Recovery",
            })
            {
                IOFacade = new IOFacade(),
                ProcessRunnerFactory = new Fake<IProcessRunnerFactory>().On("Create", args =>
                {
                    started.Add((ProcessStartInfo)args[0]);
                    return new Fake<IProcessRunner>().Object;
                }).Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();
            return job;
        }

        [Fact]
        public void TheModifiedImageIsCapturedIntoTheIsoTreeByImagex()
        {
            var imagex = Path.Combine(_folder, "imagex.exe");
            // An empty file is enough, because only the tool's presence is checked and the process
            // itself is faked.
            File.WriteAllText(imagex, string.Empty);
            var started = new List<ProcessStartInfo>();
            var job = PackJob(imagex, started);

            Run(job);

            Assert.Equal(imagex, started.Single().FileName);
            // The arguments are capture, then the quoted source, destination and image name, then
            // /boot. The step must also create the destination's sources folder.
            Assert.Equal("/capture \"" + Path.Combine(_folder, "pe") + "\" \"" + Path.Combine(_folder, "iso", "sources", "boot.obnoria") + "\" \"Recovery\" /boot", started.Single().Arguments);
            Assert.True(Directory.Exists(Path.Combine(_folder, "iso", "sources")));
            Assert.Equal(100UL, (ulong)job.Progress);
        }

        [Fact]
        public void WithoutImagexTheImageIsNotPacked()
        {
            var imagex = Path.Combine(_folder, "imagex.exe");
            var started = new List<ProcessStartInfo>();
            var job = PackJob(imagex, started);

            // The tool file is not created here, so the step fails with the file-not-found text
            // and starts no process.
            var error = Assert.Throws<InvalidOperationException>(() => Run(job));

            Assert.Equal("Could not find file '" + imagex + "'.", error.Message);
            Assert.Empty(started);
        }
    }
}
