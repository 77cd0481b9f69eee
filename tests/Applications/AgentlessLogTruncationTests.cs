/*
 * Registers an ESXi virtual machine without an agent in a started Core, puts its guest metadata
 * into the shared memory cache and reads the nightly job settings back. The SQL and Exchange log
 * truncation jobs are then expected to list the machine.
 */
using System;
using System.Linq;
using System.Runtime.Caching;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Cache;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Metadata.Cache;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The nightly log truncation of the started Core and an ESXi virtual machine protected without an agent.
    /// </summary>
    public class AgentlessLogTruncationTests
    {
        [Fact]
        public void AVirtualMachineWhoseMetadataHasSqlInstancesAndExchangeIsOfferedBothNightlyLogTruncations()
        {
            StartedCore.Run(() =>
            {
                var agentId = Guid.NewGuid();
                var settings = new AgentProtectionSettings
                {
                    AgentType = AgentType.EsxVirtualMachine,
                    DisplayName = "sql-and-exchange",
                    HostUri = new Uri("https://127.0.0.1:" + StartedCore.GetFreePort() + "/vm-12"),
                    Credentials = new AgentCredentials { UserName = "backup", PasswordDecrypted = "secret" }
                };
                // The test assumes the resolved IAgentsProvider also implements IAgentsStorage; if
                // it did not, the cast would throw InvalidCastException.
                var agent = Container.Current.Resolve<IAgentFactory>().Create(agentId, settings);
                ((IAgentsStorage)Container.Current.Resolve<IAgentsProvider>()).Add(agent);

                // The machine's metadata as its client makes it: the SQL and Exchange metadata read from the guest.
                var metadata = new AgentMetadataEsxVirtualMachine
                {
                    AgentId = agentId,
                    SqlMetadata = new SqlMetadata { IsSqlServerInstalled = true },
                    ExchangeMetadata = new ExchangeMetadata { IsExchangeInstalled = true }
                };
                metadata.SqlMetadata.Instances.Add(new Instance { Name = "MSSQLSERVER" });
                // The key comes from MetadataCacheService itself, so the nightly jobs service
                // finds the entry under it; DateTimeOffset.MaxValue keeps the entry from expiring
                // while the test runs.
                MemoryCache.Default.Set(MetadataCacheService.GetAgentMetadataCacheKey(agentId), new AgentMetadataCacheEntry { AgentMetadata = metadata }, DateTimeOffset.MaxValue);

                // The settings are read only after both the agent and its metadata are in place.
                var jobs = Container.Current.Resolve<INightlyJobsService>().GetNightlyJobsSettings().Jobs;

                // Single also fails the test if there is not exactly one job with this id.
                Assert.Contains(jobs.Single(x => x.Id == NightlyJobId.LogTruncationForSql).Agents, x => x.AgentId == agentId);
                Assert.Contains(jobs.Single(x => x.Id == NightlyJobId.LogTruncationForExchange).Agents, x => x.AgentId == agentId);
            });
        }
    }
}
