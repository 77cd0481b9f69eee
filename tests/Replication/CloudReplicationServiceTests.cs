/*
 * Checks that CloudReplicationService.ForceReplication pushes one CloudReplicationJobRequest per
 * machine id to IBackgroundJobService, in the order the ids are given, and pushes none when the
 * request names no machines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.Core.Implementation.Replication.Cloud;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudReplicationServiceTests
    {
        [Fact]
        public void ForcedCloudReplicationStartsOneJobPerMachine()
        {
            var pushed = new List<CloudReplicationJobRequest>();
            // Each PushJobToStart call adds its first argument to pushed and returns null.
            var jobs = new Fake<IBackgroundJobService>().On("PushJobToStart", args => { pushed.Add((CloudReplicationJobRequest)args[0]); return null; });
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();

            new CloudReplicationService(jobs.Object).ForceReplication(new ForceCloudReplicationRequest { Agents = new List<Guid> { first, second } });

            // Calling Single() on each AgentIds shows that every job carries exactly one machine,
            // not the whole list.
            Assert.Equal(new[] { first, second }, pushed.Select(x => x.AgentIds.Single()));
        }

        [Fact]
        public void NoMachinesStartNoJob()
        {
            var jobs = new Fake<IBackgroundJobService>();

            new CloudReplicationService(jobs.Object).ForceReplication(new ForceCloudReplicationRequest());

            // Calls holds the members invoked on the Fake, so an empty list shows that a request
            // with Agents left unset reaches no job service member at all.
            Assert.Empty(jobs.Calls);
        }
    }
}
