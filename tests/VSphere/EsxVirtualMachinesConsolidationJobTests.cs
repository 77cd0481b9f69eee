/*
 * Tests the consolidation parent job, which keeps the requested agent ids that belong to protected
 * ESX machines and creates and starts one child consolidation job for each. The faked job builder
 * records every child request. It hands each child the next task from _childTasks, or a completed
 * task when the queue is empty. A child whose task fails does not keep the later children from
 * starting, and its failure comes out of the parent's run as an AggregateException.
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
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class EsxVirtualMachinesConsolidationJobTests
    {
        /// <summary>
        /// Filled by the builder fake in creation order, so tests can compare the child agent ids
        /// with the requested order.
        /// </summary>
        private readonly List<ChildConsolidationJobRequest> _childRequests = new List<ChildConsolidationJobRequest>();
        private readonly List<Fake<IChildBackgroundJob>> _children = new List<Fake<IChildBackgroundJob>>();
        /// <summary>
        /// Tasks handed to the children in creation order; enqueueing a faulted task makes the
        /// first child fail.
        /// </summary>
        private readonly Queue<Task> _childTasks = new Queue<Task>();

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : EsxVirtualMachinesConsolidationJob
        {
            public Job(EsxVirtualMachinesConsolidationJobRequest request)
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
            var request = new EsxVirtualMachinesConsolidationJobRequest();
            request.AgentIds.AddRange(requested);

            // Only these ids are protected machines, and a requested id missing here gets no
            // child.
            var agents = protectedMachines.ToDictionary(id => id, id => new Fake<IEsxVirtualMachineAgent>().Returns("get_Id", id).Object);
            var machines = new Fake<IAgentsDictionary<IEsxVirtualMachineAgent>>().Returns("get_Values", agents.Values.ToList());
            var builder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                _childRequests.Add((ChildConsolidationJobRequest)args[0]);
                var task = _childTasks.Count > 0 ? _childTasks.Dequeue() : Task.FromResult(0);
                var child = new Fake<IChildBackgroundJob>().Returns("get_Task", task);
                _children.Add(child);
                return child.Object;
            });

            return new Job(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_EsxVirtualMachineAgents", machines.Object).Object,
                BackgroundJobInstanceBuilder = builder.Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
            };
        }

        [Fact]
        public void OneChildJobIsStartedForEachRequestedProtectedMachine()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var notRequested = Guid.NewGuid();
            var notProtected = Guid.NewGuid();

            // first and second are both requested and protected, notRequested is only protected
            // and notProtected is only requested, so children are expected for first and second,
            // in that order.
            CreateJob(new[] { first, second, notProtected }, first, second, notRequested).Run();

            Assert.Equal(new[] { first, second }, _childRequests.Select(r => r.AgentIds.Single()));
            Assert.All(_children, child => Assert.Contains("StartJob", child.Calls));
        }

        [Fact]
        public void AFailedChildDoesNotStopTheOthersAndFailsTheJobAfterAll()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var failed = new TaskCompletionSource<int>();
            // The task is already faulted, so the first child fails while the second child gets a
            // completed task from the empty queue.
            failed.SetException(new InvalidOperationException("consolidation failed"));
            _childTasks.Enqueue(failed.Task);

            var error = Assert.Throws<AggregateException>(() => CreateJob(new[] { first, second }, first, second).Run());

            // Both children are still created and started, and the child's message is found once
            // the aggregate exception is flattened.
            Assert.Equal(2, _children.Count);
            Assert.All(_children, child => Assert.Contains("StartJob", child.Calls));
            Assert.Contains(error.Flatten().InnerExceptions, e => e.Message == "consolidation failed");
        }
    }
}
