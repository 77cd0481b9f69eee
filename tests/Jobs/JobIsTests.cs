/*
 * Checks the JobIs predicate builders against a PersistCoreStateJob that was constructed but never
 * pushed to a queue. It covers predicates for state, type, agent and id, and combinations with
 * And, AndNot and Or. The last test pins down that combining changes and returns the left-hand
 * predicate, so a predicate held in a variable changes after it is combined.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.PersistCoreState;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class JobIsTests
    {
        /// <summary>
        /// The one agent id put into the job's request; a fresh Guid elsewhere stands for an agent
        /// the job does not have.
        /// </summary>
        private static readonly Guid AgentId = Guid.NewGuid();

        [Fact]
        public void PredicatesSelectJobsByStateTypeAndAgent()
        {
            var job = new PersistCoreStateJob(new PersistCoreStateJobRequest { AgentIds = new AgentIdsCollection { AgentId } });

            Assert.True(JobIs.Active.Is(job));
            Assert.True(JobIs.OfType<PersistCoreStateJob>().And(JobIs.ForAgent(AgentId)).Is(job));
            Assert.False(JobIs.ForAgent(Guid.NewGuid()).Is(job));
            // Matches because one of the two ids is the job's agent; the other id is unknown.
            Assert.True(JobIs.ForAnyOfAgents(new[] { Guid.NewGuid(), AgentId }).Is(job));
            Assert.True(JobIs.HavingIdFromCollection(new[] { job.Id }).Is(job));
        }

        [Fact]
        public void AndNotExcludesAndOrWidens()
        {
            var job = new PersistCoreStateJob(new PersistCoreStateJobRequest());

            // The job is both active and of this type, so excluding the type rejects it.
            Assert.False(JobIs.Active.AndNot(JobIs.OfType<PersistCoreStateJob>()).Is(job));
            // Passes through the type branch, whatever Pausable answers for this job.
            Assert.True(JobIs.Pausable.Or(JobIs.OfType<PersistCoreStateJob>()).Is(job));
            Assert.False(JobIs.Running.Is(job));
        }

        [Fact]
        public void CombiningChangesTheLeftPredicateItself()
        {
            var job = new PersistCoreStateJob(new PersistCoreStateJobRequest());
            var active = JobIs.Active;

            var combined = active.AndNot(JobIs.OfType<PersistCoreStateJob>());

            // The same reference, not an equal copy: AndNot returned active itself.
            Assert.Same(active, combined);
            Assert.False(active.Is(job));
        }
    }
}
