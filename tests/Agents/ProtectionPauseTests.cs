/*
 * Checks pausing a machine's protection indefinitely and resuming it through the batch pause
 * manager. The manager takes machine ids as strings and raises AgentsProtectionResumed for the
 * machines it resumes.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Pausing and resuming the protection of machines in the started Core.
    /// </summary>
    public class ProtectionPauseTests
    {
        [Fact]
        public void APausedMachineReadsAsPausedAndIsResumed()
        {
            StartedCore.Run(() =>
            {
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                agent.Configuration.ProtectionSettings.Set(settings);
                // Before it is added, the machine is given a protection configuration of one group
                // with no volumes. The pause state is read back from that configuration's
                // IsPaused.
                agent.Configuration.OfProtection.Set(new AgentProtectionConfiguration { ProtectionGroups = new AgentProtectionGroupConfigurationCollection { new AgentProtectionGroupConfiguration { VolumeNames = new AgentVolumeCollection() } } });
                Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);
                var manager = Container.Current.Resolve<IBatchProtectionPauseManager>();
                var resumed = new List<IAgent>();
                // The handler collects every machine from every resume event, so the check below
                // proves that exactly one machine, this one, was reported resumed across all
                // events.
                manager.AgentsProtectionResumed += (sender, args) => resumed.AddRange(args.Agents);

                manager.BatchAgentsProtectionPaused(new BatchAgentsProtectionChangedRequest { AgentIds = new List<string> { agent.Id.ToString() }, PauseType = ProtectionPauseType.Infinitely });
                Assert.True(agent.Configuration.OfProtection.IsPaused);

                manager.BatchAgentsProtectionResumed(new AgentIdsStringCollection { agent.Id.ToString() });
                Assert.False(agent.Configuration.OfProtection.IsPaused);
                Assert.Equal(agent.Id, Assert.Single(resumed).Id);
            });
        }
    }
}
