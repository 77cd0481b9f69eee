/*
 * Each test runs an AddAgentJob subclass directly: first Initialize, then JobActionInternal, with
 * the agents service replaced by a fake. The first test checks the order of service calls.
 * CreateAgent is called with the request's descriptor, then AddAgent with the very agent it
 * returned, and the job leaves a summary. The second test checks that an exception from
 * CreateAgent escapes the job and that AddAgent is never reached. Each request carries one
 * machine, whose new id is also its only depended-on id.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Adding one machine to protection as a child job (the SMB server of a Hyper-V host added with its machines).
    /// </summary>
    public class AddAgentJobTests
    {
        [Fact]
        public void TheMachineIsCreatedFromTheRequestAndAddedWithTheAddedEvent()
        {
            var agent = new Fake<IAgent>().Object;
            // Records the calls in order. "create:<display name>" comes from CreateAgent.
            // "add:<same object>:<second argument>" comes from AddAgent, so a request for "smb1"
            // must give "create:smb1" and then "add:True:True".
            var calls = new List<string>();
            var service = new Fake<IAgentsService>()
                .On("CreateAgent", args => { calls.Add("create:" + ((AddAgentRequest)args[0]).Descriptor.DisplayName); return agent; })
                .On("AddAgent", args => { calls.Add("add:" + ReferenceEquals(agent, args[0]) + ":" + args[1]); return null; });
            // The fake service is set through the initializer, after construction and before Run,
            // so the job's action reaches it rather than a real service.
            var job = new Job(Request("smb1")) { AgentsService = service.Object };

            job.Run();

            // xUnit compares the two sequences element by element, so the create call must come
            // before the add call and nothing else may be recorded.
            Assert.Equal(new[] { "create:smb1", "add:True:True" }, calls);
            Assert.False(string.IsNullOrEmpty(job.Summary));
        }

        [Fact]
        public void AMachineThatCannotBeCreatedIsNotAdded()
        {
            var service = new Fake<IAgentsService>()
                .On("CreateAgent", args => { throw new InvalidOperationException("agent unreachable"); });
            var job = new Job(Request("smb1")) { AgentsService = service.Object };

            // JobActionInternal does not swallow the failure; it reaches the caller unchanged.
            Assert.Throws<InvalidOperationException>(() => job.Run());
            // The fake's Calls list holds member names; "AddAgent" being absent proves adding was
            // never attempted after the failed create.
            Assert.DoesNotContain("AddAgent", service.Calls);
        }

        /// <summary>
        /// The same id serves as the descriptor's Id and the one entry of DependedAgentIds, so the
        /// job depends only on the machine it adds.
        /// </summary>
        private static AddAgentJobRequest Request(string host)
        {
            var id = Guid.NewGuid();
            return new AddAgentJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                AddAgentRequest = new AddAgentRequest
                {
                    Descriptor = new AgentDescriptor { Id = id, DisplayName = host, HostUri = new Uri("https://" + host + ":8006/") },
                    AgentProtectionConfiguration = new AgentProtectionConfiguration(),
                },
                DependedAgentIds = new AgentIdsCollection { id },
            };
        }

        /// <summary>
        /// Runs the job's initialization and its action directly, as its background task would.
        /// </summary>
        private sealed class Job : AddAgentJob
        {
            /// <summary>
            /// The job is built outside any container, so the test fills RateCalculatorFactory
            /// itself with a real factory.
            /// </summary>
            public Job(AddAgentJobRequest request)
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
    }
}
