using System;
using System.Runtime.Caching;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents.Cache;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Implementation.Metadata.Cache;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The summary of a protected machine that the started Core's metadata cache gives, which the nightly log truncation reads
    /// to know whether SQL Server and Exchange are on the machine.
    /// </summary>
    public class AgentSummaryMetadataTests
    {
        [Fact]
        public void TheSummaryOfAMachineWithSqlInstancesAndExchangeSaysBothAreInstalled()
        {
            StartedCore.Run(() =>
            {
                var agentId = Guid.NewGuid();
                var metadata = new AgentMetadata
                {
                    AgentId = agentId,
                    SqlMetadata = new SqlMetadata { IsSqlServerInstalled = true },
                    ExchangeMetadata = new ExchangeMetadata { IsExchangeInstalled = true }
                };
                metadata.SqlMetadata.Instances.Add(new Instance { Name = "MSSQLSERVER" });
                MemoryCache.Default.Set(MetadataCacheService.GetAgentMetadataCacheKey(agentId), new AgentMetadataCacheEntry { AgentMetadata = metadata }, DateTimeOffset.MaxValue);

                var summary = Container.Current.Resolve<IMetadataCacheService>().GetAgentSummaryMetadata(agentId);

                Assert.True(summary.IsSqlServerInstalled);
                Assert.True(summary.IsExchangeInstalled);
            });
        }
    }
}
