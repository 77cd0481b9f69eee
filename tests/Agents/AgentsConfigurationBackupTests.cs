/*
 * Saves the agents service configuration into a backup folder and restores it in the same started
 * Core. It then checks that the repository id from a machine's protection configuration comes
 * back. The backup is created and committed in one using block and opened in a second one.
 */
using System;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The machines' settings in the Core configuration backup, restored into the started Core.
    /// </summary>
    public class AgentsConfigurationBackupTests
    {
        [Fact]
        public void ARestoredMachineComesBackWithItsProtectionConfiguration()
        {
            // The GUID makes the folder name unique, so repeated or parallel runs don't share a
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "agents-backup-test-" + Guid.NewGuid().ToString("N"));
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IAgentsService>();
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                // A new id that the restored machine must report.
                var repositoryId = Guid.NewGuid();
                agent.Configuration.ProtectionSettings.Set(settings);
                agent.Configuration.OfProtection.Set(new AgentProtectionConfiguration { StorageConfiguration = new AgentProtectionStorageConfiguration { RepositoryId = repositoryId } });
                service.AddAgent(agent, false);
                using (var backup = ServicesConfigurationBackupContainer.Create(folder))
                {
                    service.SaveConfiguration(backup.GetContainerForService(service.GetType()));
                    // Committed before disposal, so the Open below reads the saved data.
                    backup.Commit();
                }

                using (var backup = ServicesConfigurationBackupContainer.Open(folder))
                {
                    service.RestoreConfiguration(backup.GetContainerForService(service.GetType()));
                }

                // Read back by id from the provider rather than through the local variable.
                var restored = service.AgentsProvider.AllKnownAgents[agent.Id];
                Assert.Equal(repositoryId, restored.Configuration.OfProtection.Get().StorageConfiguration.RepositoryId);
            });
            // Not in a finally block, so an exception that escapes Run skips this cleanup.
            Directory.Delete(folder, true);
        }
    }
}
