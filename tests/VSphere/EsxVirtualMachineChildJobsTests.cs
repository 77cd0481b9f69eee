/*
 * Tests the per-machine child jobs by running their initialization and action directly against
 * faked agents. Consolidation runs only when the machine's client reports it is needed. Fixing
 * allocated blocks reconfigures the machine with change tracking off, deletes the tracking files
 * and turns tracking back on. Both jobs find their machine through the provider built by Agents,
 * whose dictionary returns the same faked machine for any id. That machine hands out the faked
 * client whose recorded calls the tests check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.VSphere;
using VimApi;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    /// <summary>
    /// The work done for one ESX virtual machine: consolidating its snapshots, fixing its allocated-blocks map.
    /// </summary>
    public class EsxVirtualMachineChildJobsTests
    {
        /// <summary>
        /// The one agent id every child request carries; the faked dictionary does not look at it
        /// and returns _machine anyway.
        /// </summary>
        private readonly Guid _machineId = Guid.NewGuid();
        private readonly Fake<IEsxVirtualMachineAgentClientInternal> _client = new Fake<IEsxVirtualMachineAgentClientInternal>();
        private readonly Fake<IEsxVirtualMachineAgent> _machine = new Fake<IEsxVirtualMachineAgent>();

        public EsxVirtualMachineChildJobsTests()
        {
            // The display name and agent client are set for every test, so each test adds only the
            // client behavior it needs.
            _machine.Returns("get_DisplayName", "web").Returns("GetAgentClient", _client.Object);
        }

        private IAgentsProvider Agents()
        {
            var machines = new Fake<IAgentsDictionary<IEsxVirtualMachineAgent>>().Returns("get_Item", _machine.Object);
            return new Fake<IAgentsProvider>().Returns("get_EsxVirtualMachineAgents", machines.Object).Object;
        }

        /// <summary>
        /// Test-only subclass that calls the protected Initialize and JobActionInternal in that
        /// order; the rate calculator factory is set in the constructor so it is in place before
        /// Initialize runs.
        /// </summary>
        private sealed class Consolidation : ChildConsolidationJob
        {
            public Consolidation(ChildConsolidationJobRequest request)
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

        /// <summary>
        /// The same wrapper for the allocated-blocks child job, with the factory set before
        /// Initialize.
        /// </summary>
        private sealed class FixAllocatedBlocks : ChildFixEsxVirtualMachineAllocatedBlocksJob
        {
            public FixAllocatedBlocks(ChildFixEsxVirtualMachineAllocatedBlocksJobRequest request)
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

        private Consolidation CreateConsolidation()
        {
            // A child request needs a parent job, and a fake one is enough here.
            var request = new ChildConsolidationJobRequest { ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object };
            request.AgentIds.Add(_machineId);
            return new Consolidation(request) { AgentsProvider = Agents() };
        }

        [Fact]
        public void AMachineThatNeedsItConsolidatesItsDisks()
        {
            _client.Returns("get_IsConsolidationNeeded", true)
                .On("ConsolidateDisks", args => { ((Action<int, int>)args[0])(3, 4); return null; });
            var job = CreateConsolidation();

            job.Run();

            Assert.Contains("ConsolidateDisks", _client.Calls);
            Assert.Equal(75UL, job.Progress);
        }

        [Fact]
        public void AMachineThatDoesNotNeedItIsLeftAlone()
        {
            // IsConsolidationNeeded is left unset on the fake, so the job skips consolidation and
            // still reports full progress of 100.
            var job = CreateConsolidation();

            job.Run();

            Assert.DoesNotContain("ConsolidateDisks", _client.Calls);
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void TheAllocatedBlocksMapIsFixedByTurningChangeTrackingOffAndOnAgain()
        {
            VirtualMachineConfigSpec spec = null;
            // Captures the spec passed to Reconfigure so the test can check that it switches
            // change tracking off.
            _client.On("Reconfigure", args => { spec = (VirtualMachineConfigSpec)args[0]; return null; });
            var request = new ChildFixEsxVirtualMachineAllocatedBlocksJobRequest { ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object };
            request.AgentIds.Add(_machineId);

            new FixAllocatedBlocks(request) { AgentsProvider = Agents() }.Run();

            Assert.False(spec.changeTrackingEnabled);
            // The exact client call list fixes the order: reconfigure first, then delete the
            // tracking files, then enable tracking again; the metadata cache update is called on
            // the machine agent, not on the client.
            Assert.Equal(new List<string> { "Reconfigure", "DeleteChangeTrackingFiles", "EnableChangeBlockTracking" }, _client.Calls);
            Assert.Contains("ForceMetadataCacheUpdate", _machine.Calls);
        }
    }
}
