/*
 * Creates an ESX virtual machine agent through the started core's agent factory. It checks that
 * the agent and its client are the ESX types, and that connecting through a vCenter address where
 * nothing answers reports the agent offline.
 */
using System;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.VSphere;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    /// <summary>
    /// An ESX virtual machine agent as the started Core makes it: its client works on the machine through its vCenter.
    /// </summary>
    public class EsxAgentsFromTheStartTests
    {
        [Fact]
        public void AMachineAgentOfAnUnreachableVcenterIsOffline()
        {
            // The port is obtained before the core starts and is used as the vCenter address in
            // the host URI, where the test expects no service to answer.
            var closedPort = StartedCore.GetFreePort();
            StartedCore.Run(() =>
            {
                var settings = new AgentProtectionSettings
                {
                    AgentType = AgentType.EsxVm,
                    DisplayName = "web",
                    HostUri = new Uri("https://127.0.0.1:" + closedPort + "/vm-12"),
                    Credentials = new AgentCredentials { UserName = "backup", PasswordDecrypted = "secret" }
                };

                var agent = (IProtectedAgent)Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                var client = agent.GetAgentClient();

                Assert.IsType<EsxVirtualMachineAgent>(agent);
                Assert.IsType<EsxVirtualMachineAgentClient>(client);
                // The failed connection surfaces as AgentIsOfflineException rather than as a
                // network exception.
                Assert.Throws<AgentIsOfflineException>(() => client.VerifyConnect(CancellationToken.None));
            });
        }
    }
}
