/*
 * Tests the job that merges one ESX server agent into another. Each virtual machine in the request
 * is merged into the target server through the ESX agents service, auto-protected objects are
 * merged only when the request has any, and the source server is then deleted. The faked server
 * dictionary returns the target for the target id and the source for any other id. A failure while
 * reading the slave cores is reported as an event and does not stop the deletion. A cancellation
 * made before the action still lets the machines merge, but the source is kept and the run throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class MergeEsxServerAgentJobTests
    {
        private readonly Guid _targetId = Guid.NewGuid();
        private readonly Guid _sourceId = Guid.NewGuid();
        private readonly Fake<IEsxServerAgent> _target = new Fake<IEsxServerAgent>();
        private readonly Fake<IEsxServerAgent> _source = new Fake<IEsxServerAgent>();
        private readonly Fake<IEsxAgentsService> _esxAgentsService = new Fake<IEsxAgentsService>();
        private readonly Fake<IRemoteCoresProvider> _remoteCores = new Fake<IRemoteCoresProvider>();
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();
        /// <summary>
        /// Arguments of each MergeEsxVirtualMachineAgent call: the server merged into, then the
        /// machine's add request.
        /// </summary>
        private readonly List<object[]> _merged = new List<object[]>();
        /// <summary>
        /// Arguments of each Delete call on the source server.
        /// </summary>
        private readonly List<object[]> _sourceDeletes = new List<object[]>();

        public MergeEsxServerAgentJobTests()
        {
            _target.Returns("get_Id", _targetId).Returns("get_DisplayName", "vcenter (new)");
            _source.Returns("get_Id", _sourceId).Returns("get_DisplayName", "vcenter (old)")
                .On("Delete", args => { _sourceDeletes.Add(args); return null; });
            _esxAgentsService.On("MergeEsxVirtualMachineAgent", args => { _merged.Add(args); return null; });
            // An empty set of slave cores by default; one test makes this getter throw instead.
            _remoteCores.Returns("get_AllSlaveCores", new Dictionary<Guid, IRemoteSlaveCore>());
        }

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : MergeEsxServerAgentJob
        {
            public Job(MergeEsxServerAgentJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            /// <summary>
            /// When set, Run cancels the job's token between Initialize and the action, so the
            /// action starts already cancelled.
            /// </summary>
            public bool CancelBeforeRun { get; set; }

            public void Run()
            {
                Initialize();
                if (CancelBeforeRun)
                {
                    CancellationTokenSource.Cancel();
                }

                JobActionInternal();
            }
        }

        private Job CreateJob(params string[] machines)
        {
            // EsxServerAgentId names the source server, while the single entry in AgentIds names
            // the target.
            var request = new MergeEsxServerAgentJobRequest { EsxServerAgentId = _sourceId, ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object };
            request.AgentIds.Add(_targetId);
            foreach (var machine in machines)
            {
                // Each machine gets a fresh id, and only its display name is checked later.
                request.VirtualMachineAgents.Add(new AddAgentRequest { Descriptor = new AgentDescriptor { Id = Guid.NewGuid(), DisplayName = machine } });
            }

            var servers = new Fake<IAgentsDictionary<IEsxServerAgent>>()
                .On("get_Item", args => (Guid)args[0] == _targetId ? _target.Object : _source.Object);
            return new Job(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_EsxServerAgents", servers.Object).Object,
                EsxAgentsService = _esxAgentsService.Object,
                RemoteCoresProvider = _remoteCores.Object,
                EventGenerator = _events.Object,
            };
        }

        [Fact]
        public void EveryRequestedMachineIsMergedIntoTheTargetAndTheSourceIsDeleted()
        {
            var job = CreateJob("vm1", "vm2");
            // One auto-protected object is enough to make the job call MergeAutoProtectedObjects.
            job.Request.AutoProtectedObjects.Add(new EsxAutoProtectedObject());

            job.Run();

            Assert.Equal(2, _merged.Count);
            Assert.All(_merged, args => Assert.Same(_target.Object, args[0]));
            // Machines are merged in request order, and each is merged into the target server.
            Assert.Equal(new[] { "vm1", "vm2" }, _merged.Select(args => ((AddAgentRequest)args[1]).Descriptor.DisplayName));
            Assert.Contains("MergeAutoProtectedObjects", _esxAgentsService.Calls);
            // The source is deleted exactly once, with the arguments true and false.
            Assert.Equal(new object[] { true, false }, Assert.Single(_sourceDeletes));
        }

        [Fact]
        public void WithoutAutoProtectedObjectsNoneAreMerged()
        {
            CreateJob("vm1").Run();

            Assert.DoesNotContain("MergeAutoProtectedObjects", _esxAgentsService.Calls);
            Assert.Single(_sourceDeletes);
        }

        [Fact]
        public void AFailedReplicationUpdateIsReportedAndTheSourceIsStillDeleted()
        {
            // Reading the slave cores throws; the job reports this through the event generator and
            // still goes on to delete the source.
            _remoteCores.On("get_AllSlaveCores", _ => { throw new InvalidOperationException("replication store unreachable"); });

            CreateJob("vm1").Run();

            Assert.Contains("GenerateEvent", _events.Calls);
            Assert.Single(_sourceDeletes);
        }

        [Fact]
        public void ACancelledMergeMergesTheMachinesButKeepsTheSource()
        {
            var job = CreateJob("vm1", "vm2");
            job.CancelBeforeRun = true;

            // Both machines are still merged, but no delete follows, and the cancellation surfaces
            // as OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => job.Run());

            Assert.Equal(2, _merged.Count);
            Assert.Empty(_sourceDeletes);
        }
    }
}
