/*
 * Tests that the custom-driver job injects only drivers that pass platform validation. The driver
 * service fake rejects any INF path containing "x86" by throwing the validation exception. The
 * process runner factory fake records each ProcessStartInfo it receives, so the recorded starts
 * equal the injection runs. The job body runs directly through its non-public JobActionInternal
 * property after Initialize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Service;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class AddCustomDriversJobTests
    {
        [Fact]
        public void OnlyDriversValidForThePePlatformAreInjected()
        {
            // One entry for each process the job creates; the runner fake it returns does nothing.
            var startInfos = new List<ProcessStartInfo>();
            var runnerFactory = new Fake<IProcessRunnerFactory>().On("Create", args =>
            {
                startInfos.Add((ProcessStartInfo)args[0]);
                return new Fake<IProcessRunner>().Object;
            });
            // Throwing DriverPackageValidationException is how a driver gets rejected; returning
            // null lets it pass.
            var drivers = new Fake<IDriverPackageService>()
                .On("ValidateDriverForPlatform", args =>
                {
                    if (((string)args[0]).Contains("x86"))
                    {
                        throw new DriverPackageValidationException("32-bit driver");
                    }

                    return null;
                })
                .Returns("GetInfDriverPackageDescription", new Fake<IInfDriverPackageDescription>().Returns("get_SupportedDriverPlatforms", new List<Replay.Common.Contracts.Win32Api.PeFilePlatform> { Replay.Common.Contracts.Win32Api.PeFilePlatform.I386 }).Object);
            // The child job takes its cancellation token and status writer from the parent, so the
            // parent fake must supply both.
            var parent = new Fake<IBootCdBuilderJob>()
                .Returns("get_CancellationToken", CancellationToken.None)
                .Returns("get_StatusWriter", new Fake<IStatusWriter>().Object);
            // Of the two INF files, the fake rejects the x86 one, leaving one to inject.
            var job = new AddCustomDriversJob(new AddCustomDriversJobRequest
            {
                ParentBackgroundJob = parent.Object,
                InfPaths = new List<string> { "/drivers/net-x86.inf", "/drivers/net-x64.inf" },
                PeImageToolPath = "dism.exe",
                ObnoriaPath = "/pe/boot.wim",
            })
            {
                ProcessRunnerFactory = runnerFactory.Object,
                DriverPackageService = drivers.Object,
                InfFilesContentCacheService = new Fake<IInfFilesContentCacheService>().Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            // Initialize must run before the job action is read and invoked.
            job.Initialize();

            // Reads the job body as an Action by reflection, so it runs on the test thread without
            // any background job queue.
            var action = (Action)job.GetType()
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();

            var startInfo = Assert.Single(startInfos);
            // The accepted driver's path is passed, quoted, after /inf: in the tool's arguments.
            Assert.Contains("/inf:\"/drivers/net-x64.inf\"", startInfo.Arguments);
            // Progress reaches 100 once the job finishes, even though one of the two drivers was
            // skipped.
            Assert.Equal(100UL, (ulong)job.Progress);
        }
    }
}
