/*
 * Builds ServiceStateManager from Fake objects and records each out-of-process call in _runs as
 * its argument array: the type, the static method name and that method's arguments. The service
 * name that IServiceControl reports decides whether a stop or restart reaches the runner; a null
 * name stands for a process that is no service. _jobs is shared by every manager in a test, so
 * calls on the job service can be checked after the managers are disposed.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Implementation.Diagnostics;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class ServiceStateManagerTests
    {
        private readonly List<object[]> _runs = new List<object[]>();
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();

        [Fact]
        public void RestartWithoutWaitingRunsTheServiceRestartInAnotherProcess()
        {
            using (var manager = Manager("CoreService"))
            {
                // Once Restart returns, the state is already Restarting; the restart itself
                // appears only as the call recorded by the runner.
                manager.Restart(true);

                Assert.Equal(ServiceState.Restarting, manager.CurrentState);
            }

            // run[0] is the type, run[1] the static method name and run[2] the argument array
            // holding the service name.
            var run = Assert.Single(_runs);
            Assert.Equal(typeof(ServiceHelper), run[0]);
            Assert.Equal("StaticRestartService", run[1]);
            Assert.Equal(new[] { "CoreService" }, (string[])run[2]);
        }

        [Fact]
        public void StopWaitsForNoJobWhenNoneRunsAndAProcessThatIsNoServiceIsNeitherStoppedNorRestarted()
        {
            using (var manager = Manager("CoreService"))
            {
                manager.Stop(false);
            }
            using (var manager = Manager(null))
            {
                // With a null service name, neither Stop nor Restart reaches the runner, so the
                // single recorded run is the first manager's stop.
                manager.Stop(true);
                manager.Restart(true);
            }

            var run = Assert.Single(_runs);
            Assert.Equal("StaticStopService", run[1]);
            // Stopping sets the State property on the job service, which shows up as a set_State
            // call on the fake.
            Assert.Contains("set_State", _jobs.Calls);
        }

        private ServiceStateManager Manager(string serviceName)
        {
            var runner = new Fake<IOutOfProcRunner>().On("CallMethodOutOfProcess", a => { _runs.Add(a); return null; });
            // No job is running, so the stop has none to wait for.
            var active = new Fake<IActiveBackgroundJobsOrganizer>().Returns("get_RunningJobs", new IBackgroundJob[0]);
            var control = new Fake<IServiceControl>().Returns("get_CurrentProcessServiceName", serviceName);
            return new ServiceStateManager(_jobs.Object, active.Object, control.Object, runner.Object, new Fake<IEventGenerator>().Object);
        }
    }
}
