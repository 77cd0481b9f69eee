/*
 * Tests the basic first-boot setup job with a fake operating-system service that appends each call
 * and its key arguments to _osCalls, so a test can check the exact order of steps. The FTBU
 * service fake returns the shared _configuration and a HighCapacity mode, letting the tests see
 * what the job writes back. Provisioning is skipped in both cases, and the job body is invoked
 * directly through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.OperatingSystem;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Implementation.Appliance;
using Replay.Core.Implementation.Appliance.Jobs.Ftbu;
using Replay.Core.Implementation.BackgroundJobs;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class BasicFtbuSetupJobTests
    {
        private readonly List<string> _osCalls = new List<string>();
        /// <summary>
        /// Starts with a setup request in place so the test can see the job clear it.
        /// </summary>
        private readonly FtbuConfiguration _configuration = new FtbuConfiguration { BasicFtbuSetupRequest = new BasicFtbuSetupRequest() };

        [Fact]
        public void ARenameDefersTheDomainJoinAndAFailedStepDoesNotStopTheLaterOnes()
        {
            // The fake reports host name appliance-1, so HostName appliance-2 forces a rename;
            // remote access is set up to fail.
            var job = CreateJob(new BasicFtbuSetupRequest
            {
                SkipProvisioning = true,
                HostName = "appliance-2",
                DomainName = "corp.example",
                DomainAdminCredentials = new BaseCredentials { UserName = "admin", Password = "secret" },
                RemoteAccessState = true,
                InternetExplorerEnhancementState = false,
            });

            // Step failures are collected and thrown together as an AggregateException at the end.
            var error = Assert.Throws<AggregateException>(() => Run(job));

            Assert.Equal("remote access refused", Assert.Single(error.InnerExceptions).Message);
            // There is no JoinDomain call, because after a rename the join is deferred. The IE
            // step still runs after remote access fails.
            Assert.Equal(new[] { "GetHostName", "SetHostName:appliance-2", "SetRemoteAccessState", "SetInternetExplorerEnhancementState:False" }, _osCalls);
            // The job clears the stored request and records the FTBU mode it was given.
            Assert.Null(_configuration.BasicFtbuSetupRequest);
            Assert.Equal(FtbuMode.HighCapacity, _configuration.FtbuMode);
        }

        [Fact]
        public void WithoutARenameTheDomainIsJoinedRightAway()
        {
            // APPLIANCE-1 differs from the reported appliance-1 only in case, and the test expects
            // no rename, so host names are compared without regard to case.
            var job = CreateJob(new BasicFtbuSetupRequest
            {
                SkipProvisioning = true,
                HostName = "APPLIANCE-1",
                DomainName = "corp.example",
                DomainAdminCredentials = new BaseCredentials { UserName = "admin", Password = "secret" },
            });

            Run(job);

            // The join receives the domain name and the admin user name. Remote-access and IE
            // settings left unset produce no calls.
            Assert.Equal(new[] { "GetHostName", "JoinDomain:corp.example:admin" }, _osCalls);
        }

        private BasicFtbuSetupJob CreateJob(BasicFtbuSetupRequest request)
        {
            // Each fake records its call first; SetRemoteAccessState then always throws.
            var os = new Fake<IOperatingSystemService>()
                .On("GetHostName", a => { _osCalls.Add("GetHostName"); return "appliance-1"; })
                .On("SetHostName", a => { _osCalls.Add("SetHostName:" + a[0]); return null; })
                .On("JoinDomain", a => { _osCalls.Add("JoinDomain:" + a[0] + ":" + a[1]); return null; })
                .On("SetRemoteAccessState", a => { _osCalls.Add("SetRemoteAccessState"); throw new InvalidOperationException("remote access refused"); })
                .On("SetInternetExplorerEnhancementState", a => { _osCalls.Add("SetInternetExplorerEnhancementState:" + a[0]); return null; });
            var ftbu = new Fake<IFtbuApplianceService>()
                .Returns("ReadConfiguration", _configuration)
                .Returns("GetFtbuExecutionModeDetails", new FtbuExecutionModeDetails { FtbuMode = FtbuMode.HighCapacity });
            // The RASR helper finds no recovery partition.
            var job = new BasicFtbuSetupJob(request)
            {
                OperatingSystemService = os.Object,
                FtbuApplianceService = ftbu.Object,
                RasrContentHelper = new Fake<IRasrContentHelper>().Returns("FindRecoveryPartition", null).Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();
            return job;
        }

        /// <summary>
        /// JobActionInternal is a non-public property on BackgroundJob that holds the job body as
        /// an Action; invoking it runs the job synchronously on the test thread.
        /// </summary>
        private static void Run(BackgroundJob job)
        {
            ((Action)typeof(BackgroundJob).GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(job))();
        }
    }
}
