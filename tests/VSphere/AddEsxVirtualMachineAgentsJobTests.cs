/*
 * Runs the job that adds ESX virtual machines under a server through a subclass that calls the
 * job's initialization and then its action. The job builder is faked: each CreateJob records the
 * ProtectEsxVirtualMachineJobRequest and returns a child whose Task comes from a queue of prepared
 * tasks, or an already completed task once the queue is empty. The tests check one child per
 * machine, all started, and that a failing child neither stops the others nor goes unreported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.VSphere;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class AddEsxVirtualMachineAgentsJobTests
    {
        private readonly Guid _serverId = Guid.NewGuid();
        /// <summary>
        /// Child requests and children are recorded in creation order; a task queued in _childTasks
        /// goes to the next child created.
        /// </summary>
        private readonly List<ProtectEsxVirtualMachineJobRequest> _childRequests = new List<ProtectEsxVirtualMachineJobRequest>();
        private readonly List<Fake<IChildBackgroundJob>> _children = new List<Fake<IChildBackgroundJob>>();
        private readonly Queue<Task> _childTasks = new Queue<Task>();

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : AddEsxVirtualMachineAgentsJob
        {
            public Job(AddEsxVirtualMachineAgentsJobRequest request)
                : base(request)
            {
                // Set here so the job has a rate calculator factory before Run.
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        private Job CreateJob(params string[] machines)
        {
            // Auto protection and a parallel limit of two ride on the request; the server's id is
            // its only agent id, which each child request must carry.
            var request = new AddEsxVirtualMachineAgentsJobRequest { IsAutoProtected = true, ParallelProtectVirtualMachineJobsCount = 2 };
            request.AgentIds.Add(_serverId);
            request.VirtualMachines.AddRange(machines.Select(name => new AddAgentRequest { Descriptor = new AgentDescriptor { DisplayName = name } }));

            var server = new Fake<IEsxServerAgent>().Returns("get_Id", _serverId).Object;
            // The server lookup answers only for the test's server id and gives null for any
            // other.
            var servers = new Fake<IAgentsDictionary<IEsxServerAgent>>().On("get_Item", args => (Guid)args[0] == _serverId ? server : null);
            var builder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                _childRequests.Add((ProtectEsxVirtualMachineJobRequest)args[0]);
                var task = _childTasks.Count > 0 ? _childTasks.Dequeue() : Task.FromResult(0);
                var child = new Fake<IChildBackgroundJob>().Returns("get_Task", task);
                _children.Add(child);
                return child.Object;
            });

            return new Job(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_EsxServerAgents", servers.Object).Object,
                BackgroundJobInstanceBuilder = builder.Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
            };
        }

        [Fact]
        public void EachMachineIsProtectedByItsOwnChildJobUnderTheServer()
        {
            CreateJob("web", "db").Run();

            Assert.Equal(new[] { "web", "db" }, _childRequests.Select(r => r.VirtualMachineAgentRequest.Descriptor.DisplayName));
            Assert.All(_childRequests, r => Assert.Equal(_serverId, r.AgentIds.Single()));
            Assert.All(_childRequests, r => Assert.True(r.IsAutoProtected));
            Assert.All(_children, child => Assert.Contains("StartJob", child.Calls));
        }

        [Fact]
        public void AMachineThatFailsDoesNotStopTheOthersAndFailsTheJobAfterAll()
        {
            var failed = new TaskCompletionSource<int>();
            failed.SetException(new InvalidOperationException("no such machine"));
            // Only the first child gets the faulted task; the other two get completed ones.
            _childTasks.Enqueue(failed.Task);

            // The job still creates and starts all three children, then throws an
            // AggregateException; Flatten reaches the child's error however deep it is nested.
            var error = Assert.Throws<AggregateException>(() => CreateJob("web", "db", "mail").Run());

            Assert.Equal(3, _children.Count);
            Assert.All(_children, child => Assert.Contains("StartJob", child.Calls));
            Assert.Contains(error.Flatten().InnerExceptions, e => e.Message == "no such machine");
        }
    }
}
