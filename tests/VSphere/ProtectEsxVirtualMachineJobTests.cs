/*
 * Tests the job that adds an ESX virtual machine as an agent under its ESX server, by running it
 * directly against fakes. The constructor sets up the agents service so that each
 * AddEsxVirtualMachineAgent call records its arguments in _added and returns a fake machine whose
 * configuration leads to _vmSettings. Tests that need a failure register a handler that records
 * and then throws instead. CreateJob builds a request naming _serverId and a provider whose server
 * dictionary yields that server. The failure tests tell exception types apart by whether the job
 * calls GetEsxServer on the vSphere service, which the test names tie to putting the machine on an
 * ignore list.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class ProtectEsxVirtualMachineJobTests
    {
        private readonly Guid _serverId = Guid.NewGuid();
        private readonly Fake<IEsxAgentsService> _esxAgentsService = new Fake<IEsxAgentsService>();
        private readonly Fake<IVSphereService> _vsphereService = new Fake<IVSphereService>();
        private readonly Fake<IConfigurator<AgentEsxVirtualMachineProtectionSettings>> _vmSettings = new Fake<IConfigurator<AgentEsxVirtualMachineProtectionSettings>>();
        /// <summary>
        /// Holds the argument array of each AddEsxVirtualMachineAgent call in call order; the tests
        /// read index 1 as the AddAgentRequest.
        /// </summary>
        private readonly List<object[]> _added = new List<object[]>();

        public ProtectEsxVirtualMachineJobTests()
        {
            // The machine's Configuration leads to a controller whose
            // EsxVirtualMachineProtectionSettings is _vmSettings, so a Change made through the
            // added machine shows up in _vmSettings.Calls.
            var controller = new Fake<IAgentConfigurationController>().Returns("get_EsxVirtualMachineProtectionSettings", _vmSettings.Object);
            var vm = new Fake<IEsxVirtualMachineAgent>().Returns("get_Configuration", controller.Object);
            _esxAgentsService.On("AddEsxVirtualMachineAgent", args => { _added.Add(args); return vm.Object; });
        }

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : ProtectEsxVirtualMachineJob
        {
            public Job(ProtectEsxVirtualMachineJobRequest request)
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

        private Job CreateJob()
        {
            var request = new ProtectEsxVirtualMachineJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                IsAutoProtected = true,
                VirtualMachineAgentRequest = new AddAgentRequest
                {
                    Descriptor = new AgentDescriptor { Id = Guid.NewGuid(), DisplayName = "vm1", HostUri = new Uri("vm://vcenter/vm-1") }
                }
            };
            // The job finds its server by this id in the provider's server dictionary, whose
            // indexer is set up to return a server carrying the same id.
            request.AgentIds.Add(_serverId);

            var server = new Fake<IEsxServerAgent>().Returns("get_Id", _serverId).Object;
            var servers = new Fake<IAgentsDictionary<IEsxServerAgent>>().Returns("get_Item", server);
            // Nothing is configured on the machine dictionary.
            var machines = new Fake<IAgentsDictionary<IEsxVirtualMachineAgent>>();
            return new Job(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>()
                    .Returns("get_EsxServerAgents", servers.Object)
                    .Returns("get_EsxVirtualMachineAgents", machines.Object).Object,
                EsxAgentsService = _esxAgentsService.Object,
                VSphereService = _vsphereService.Object,
            };
        }

        [Fact]
        public void TheMachineIsAddedUnderItsServerAndMarkedAutoProtected()
        {
            var job = CreateJob();

            job.Run();

            var added = Assert.Single(_added);
            Assert.Equal("vm1", ((AddAgentRequest)added[1]).Descriptor.DisplayName);
            // CreateJob leaves MetadataCredentials unset, so a non-null value here was filled in
            // by the job before adding the machine.
            Assert.NotNull(((AddAgentRequest)added[1]).Descriptor.MetadataCredentials);
            // IsAutoProtected is true in the request, and the test expects the machine's
            // protection settings to be changed as a result.
            Assert.Contains("Change", _vmSettings.Calls);
            Assert.Null(job.FailureReasonException);
        }

        [Fact]
        public void ASnapshotLimitFailsTheJobAtOnceWithoutIgnoringTheMachine()
        {
            var error = new VcenterMaxSnapshotCountException("too many snapshots");
            // The handler records the call before throwing, so Assert.Single below shows one
            // attempt was made and none was repeated after the failure.
            _esxAgentsService.On("AddEsxVirtualMachineAgent", args => { _added.Add(args); throw error; });
            var job = CreateJob();

            job.Run();

            Assert.Single(_added);
            Assert.Same(error, job.FailureReasonException);
            Assert.Equal(JobStatus.Failed, job.Status);
            // No GetEsxServer call means the job failed without putting the machine on the ignore
            // list.
            Assert.DoesNotContain("GetEsxServer", _vsphereService.Calls);
        }

        [Fact]
        public void AMachineNotFoundFailsTheJobWithoutIgnoringIt()
        {
            _esxAgentsService.On("AddEsxVirtualMachineAgent", args => { _added.Add(args); throw new InvalidOperationException("no such machine"); });
            var job = CreateJob();

            job.Run();

            Assert.Single(_added);
            Assert.IsType<InvalidOperationException>(job.FailureReasonException);
            // Unlike the snapshot-limit test, only the exception type is checked, since the test
            // creates the exception inside the handler.
            Assert.DoesNotContain("GetEsxServer", _vsphereService.Calls);
        }

        [Fact]
        public void AnyOtherFailurePutsTheMachineOnTheIgnoreListBeforeFailing()
        {
            _esxAgentsService.On("AddEsxVirtualMachineAgent", args => { _added.Add(args); throw new ArgumentException("bad disk"); });
            var job = CreateJob();

            job.Run();

            Assert.Single(_added);
            Assert.IsType<ArgumentException>(job.FailureReasonException);
            // Here GetEsxServer is expected, in contrast with the two tests above, before the job
            // records the ArgumentException as its failure.
            Assert.Contains("GetEsxServer", _vsphereService.Calls);
        }
    }
}
