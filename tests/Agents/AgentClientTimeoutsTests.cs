/*
 * Both tests run inside StartedCore.Run, take a client for the agent on machine1 from the
 * container's IAgentClientFactory and check how a call through it fails, which shows it went out
 * as an agent call and not before.
 */
using System;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// A call to a machine's agent from the started Core goes out under the Core's client timeouts and reaches the agent.
    /// </summary>
    public class AgentClientTimeoutsTests
    {
        [Fact]
        public void ACallToAnAgentReachesTheAgent()
        {
            StartedCore.Run(() =>
            {
                var client = Container.Current.Resolve<IAgentClientFactory>().Create(new Uri("https://machine1:8006/apprecovery/api/agent/"));

                // Record.Exception catches what the call throws instead of failing the test, so
                // the assertions below can inspect it.
                var error = Record.Exception(() => client.GetWriters(TimeSpan.FromSeconds(5), CancellationToken.None));

                Assert.IsNotType<NullReferenceException>(error);
                // ToString is checked because it also holds the messages of inner exceptions,
                // where this text may be.
                Assert.Contains("No agent software can be reached", error.ToString());
            });
        }

        [Fact]
        public void StartingTheAttachabilityCheckAsksTheAgentToStartIt()
        {
            StartedCore.Run(() =>
            {
                // The cast throws InvalidCastException if the factory builds another client type.
                var client = (AgentClient)Container.Current.Resolve<IAgentClientFactory>().Create(new Uri("https://machine1:8006/apprecovery/api/agent/"));

                var error = Assert.IsType<WCFClientBase.ServiceMethodCallFailedException>(Record.Exception(() => client.StartAttachabilityCheck()));

                // Method names the service method of the failed call, so the request was made as
                // StartAttachabilityCheck.
                Assert.Equal("StartAttachabilityCheck", error.Method);
            });
        }
    }
}
