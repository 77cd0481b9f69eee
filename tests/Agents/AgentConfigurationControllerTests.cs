/*
 * A whole Core host is started from command-line style arguments with a fresh temporary data
 * folder. The test resolves the configuration controller factory from the container and changes a
 * machine's SQL setting through one controller. It then reads the setting back through a second
 * controller for the same agent. The finally block removes the data folder whether or not the host
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.Core.Service;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class AgentConfigurationControllerTests
    {
        [Fact]
        public void MachineSettingsChangedThroughTheStartedCoresControllerAreKept()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "agent-controller-test-" + Guid.NewGuid().ToString("N"));
            var configuration = Program.ReadConfiguration(new[] { "--base-address", "http://localhost:1/ralridor", "--data-folder", dataFolder });
            // The fake agent answers only Id and DisplayName, so those are the only members the
            // controller can rely on.
            var agent = InterfaceFake.Create<IAgent>(new Dictionary<string, object> { { "get_Id", Guid.NewGuid() }, { "get_DisplayName", "sql-1" } });

            try
            {
                using (CoreHost.Create(configuration))
                {
                    var factory = Container.Current.Resolve<IAgentConfigurationControllerFactory>();

                    // Change takes a delegate that edits the settings in place.
                    factory.Create(agent).SqlSettings.Change(settings => settings.EnableNightlyAttachabilityCheck = true);

                    // A new controller is created for the read, so the value must come from state
                    // kept beyond the first controller object.
                    Assert.True(factory.Create(agent).SqlSettings.Get().EnableNightlyAttachabilityCheck);
                }
            }
            finally
            {
                Directory.Delete(dataFolder, true);
            }
        }
    }
}
