/*
 * Checks that restoring the Core's configuration backup undoes the rename of a machine. A machine
 * named "sales" is added, the services data is backed up to a fresh temporary folder, and the
 * machine is then renamed to "sales-2". The restore is given that backup and an empty set of
 * repository configurations, and it must bring back "sales".
 */
using System;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.CoreConfigurationBackupRestore;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The protected machines in the started Core's configuration backup and restore.
    /// </summary>
    public class MachinesInCoreConfigurationBackupTests
    {
        [Fact]
        public void ARestoreBringsBackARenamedMachinesName()
        {
            StartedCore.Run(() =>
            {
                var folder = Path.Combine(Path.GetTempPath(), "machines-backup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var agents = Container.Current.Resolve<IAgentsService>();
                    var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                    var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                    agent.Configuration.ProtectionSettings.Set(settings);
                    agents.AddAgent(agent, false);
                    var service = Container.Current.Resolve<ICoreBackupRestoreService>();
                    var location = new ConfigurationBackupLocation { Path = folder };
                    // Wait blocks until the backup task ends, so the rename below happens only
                    // after the backup has been written.
                    service.StartBackupServicesData(location).Wait();

                    agents.ChangeAgentDisplayName(agent, "sales-2");
                    service.StartRestoreServicesData(new CoreRestoreSettings { BackupLocation = location, Configurations = new RepositoryConfigurations() }).Wait();

                    // The name is read back by the machine's id through the provider's table of
                    // all known machines.
                    Assert.Equal("sales", agents.AgentsProvider.AllKnownAgents[agent.Id].DisplayName);
                }
                finally
                {
                    // The backup folder is removed even when the restore or the assertion fails.
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
