/*
 * Checks that excluding a VSS writer from a machine's snapshots is keyed by the writer's id. A
 * repeated exclusion adds nothing, the list keeps the order of first exclusion, and including the
 * writer again removes it.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Excluding a machine's VSS writers from its snapshots in the started Core, and including one again.
    /// </summary>
    public class ExcludedWritersTests
    {
        [Fact]
        public void AWriterIsExcludedOnceAndIncludedAgain()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IAgentsService>();
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sql", HostUri = new Uri("https://sql:8006/apprecovery/api/agent/") };
                // The machine is made by the agent factory, given its protection settings and
                // added to the agents service before any writer is excluded.
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                agent.Configuration.ProtectionSettings.Set(settings);
                service.AddAgent(agent, false);
                var sql = Guid.NewGuid();

                service.ExcludeWriterForAgent(agent, new ExcludedWriter { Id = sql, Name = "SqlServerWriter" });
                service.ExcludeWriterForAgent(agent, new ExcludedWriter { Id = Guid.NewGuid(), Name = "Microsoft Exchange Writer" });
                // Excluding the SQL writer a second time, with the same id, must still leave a
                // single entry for it.
                service.ExcludeWriterForAgent(agent, new ExcludedWriter { Id = sql, Name = "SqlServerWriter" });
                Assert.Equal(new[] { "SqlServerWriter", "Microsoft Exchange Writer" }, service.GetExcludedWriters(agent).Writers.Select(x => x.WriterName));

                // Including goes by the same id, so only the Exchange writer is left.
                service.IncludeWriterForAgent(agent, new ExcludedWriter { Id = sql, Name = "SqlServerWriter" });
                Assert.Equal(new[] { "Microsoft Exchange Writer" }, service.GetExcludedWriters(agent).Writers.Select(x => x.WriterName));
            });
        }
    }
}
