/*
 * AgentCacheService calls the fetch delegate only when the agent has nothing cached. It hands out
 * distinct objects that carry the cached values, and fetches again after RemoveAgentInfoFromCache.
 * When fetch returns null it throws and keeps nothing.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents.Cache;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class AgentCacheServiceTests
    {
        [Fact]
        public void AgentInfoIsFetchedOnceAndHandedOutAsCopies()
        {
            var service = new AgentCacheService();
            var agentId = Guid.NewGuid();
            var fetches = 0;
            // The counter marks which fetch produced a value: the first fetch gives "machine-1"
            // and a fetch after removal gives "machine-2".
            Func<AgentInfo> fetch = () =>
            {
                fetches++;
                return new AgentInfo { Id = agentId, DisplayName = "machine-" + fetches };
            };

            var first = service.GetOrUpdateAgentInfo(agentId, fetch);
            var second = service.GetOrUpdateAgentInfo(agentId, fetch);

            Assert.Equal(1, fetches);
            Assert.Equal("machine-1", second.DisplayName);
            // The second result carries the first fetch's name but is another object, so callers
            // never share the cached instance.
            Assert.NotSame(first, second);

            service.RemoveAgentInfoFromCache(agentId);
            Assert.Equal("machine-2", service.GetOrUpdateAgentInfo(agentId, fetch).DisplayName);
        }

        [Fact]
        public void MissingAgentInfoIsAnErrorAndNotCached()
        {
            var service = new AgentCacheService();
            var agentId = Guid.NewGuid();

            Assert.Throws<InvalidOperationException>(() => service.GetOrUpdateAgentInfo(agentId, () => null));
            // The call after the failure fetches again and returns the new info, showing the null
            // was not cached for this id.
            Assert.Equal(agentId, service.GetOrUpdateAgentInfo(agentId, () => new AgentInfo { Id = agentId }).Id);
        }
    }
}
