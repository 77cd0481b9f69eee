/*
 * Tests the allocated-blocks parent job, which creates one child fix job for each requested id
 * that is a protected ESX machine and runs the children one at a time. The faked builder numbers
 * the children in creation order and records each child's agent id. Each child's StartJob and Wait
 * append a step, so the step list shows whether a child is waited on before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class FixEsxVirtualMachineAllocatedBlocksJobTests
    {
        /// <summary>
        /// Entries such as "start 0" and "wait 0", in the order the children's StartJob and Wait
        /// are called.
        /// </summary>
        private readonly List<string> _steps = new List<string>();
        private readonly List<Guid> _childAgents = new List<Guid>();

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : FixEsxVirtualMachineAllocatedBlocksJob
        {
            public Job(FixEsxVirtualMachineAllocatedBlocksJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        private Job CreateJob(IEnumerable<Guid> requested, params Guid[] protectedMachines)
        {
            var request = new FixEsxVirtualMachineAllocatedBlocksJobRequest();
            request.AgentIds.AddRange(requested);

            var agents = protectedMachines.Select(id => new Fake<IEsxVirtualMachineAgent>().Returns("get_Id", id).Object).ToList();
            var machines = new Fake<IAgentsDictionary<IEsxVirtualMachineAgent>>().Returns("get_Values", agents);
            var builder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                var childRequest = (ChildFixEsxVirtualMachineAllocatedBlocksJobRequest)args[0];
                // Read before the add, so the first child is numbered 0 and the second 1.
                var number = _childAgents.Count;
                _childAgents.Add(childRequest.AgentIds.Single());
                return new Fake<IChildBackgroundJob>()
                    .On("StartJob", _ => { _steps.Add("start " + number); return null; })
                    .On("Wait", _ => { _steps.Add("wait " + number); return null; })
                    .Object;
            });

            return new Job(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_EsxVirtualMachineAgents", machines.Object).Object,
                BackgroundJobInstanceBuilder = builder.Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
            };
        }

        [Fact]
        public void EachRequestedMachineIsFixedByItsOwnChildOneAfterAnother()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();

            CreateJob(new[] { first, second }, first, second).Run();

            Assert.Equal(new[] { first, second }, _childAgents);
            // Start and wait alternate per child, so the second child starts only after the first
            // has been waited on.
            Assert.Equal(new[] { "start 0", "wait 0", "start 1", "wait 1" }, _steps);
        }

        [Fact]
        public void AnIdThatIsNoProtectedMachineGetsNoChild()
        {
            var known = Guid.NewGuid();

            // The second requested id and the second protected id are separate new ids, so only
            // known matches a protected machine and gets a child.
            CreateJob(new[] { known, Guid.NewGuid() }, known, Guid.NewGuid()).Run();

            Assert.Equal(new[] { known }, _childAgents);
        }
    }
}
