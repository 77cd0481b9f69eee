/*
 * Checks how the service handles an archive repository already recorded in the configuration under
 * BackupRepositories. Initialize must load it through the repository factory and create a backup
 * group with the same id and name. Delete must then remove both the repository and the group, and
 * unmount the repository. The factory is a fake that returns the same repository object on every
 * call, so Assert.Same can check that the loaded repository is that object.
 */
using System;
using System.IO;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Groups;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.Repositories;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Attached archives: one attached before comes back at the start with its backup group; deleting it removes both.
    /// </summary>
    public class AttachedArchiveGroupsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p6-archives-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void AnArchiveAttachedBeforeComesBackWithItsBackupGroupAndDeletingItRemovesBoth()
        {
            var configurationService = new ConfigurationService(_folder);
            var id = Guid.NewGuid();
            // The setting key is the repository id as a string; the assertions below look the
            // repository and its group up by that id.
            configurationService.OpenChildNamespace("BackupRepositories").WriteSingleSetting(id.ToString(), new BackupRepositoryConfiguration { Name = "Archive 1" });
            var repository = new Fake<IBackupRepository>().Returns("get_Id", id).Returns("get_Name", "Archive 1");
            var factory = new Fake<IBackupRepositoryFactory>().On("Create", args => repository.Object).Object;
            var groups = new AgentsGroupsService(new AgentsGroupsStorage(configurationService, new AgentsStorage()));
            var service = new LimitedBackupRepositoryService(configurationService, new RepositoriesStorage(), factory, null, null, null, new Fake<IEventGenerator>().Object, null, null, null, groups);

            service.Initialize();

            Assert.Same(repository.Object, service.Repositories[id]);
            Assert.Equal("Archive 1", groups.GroupsStorage.Groups[id].Name);

            service.Delete(id);

            Assert.Empty(service.Repositories);
            Assert.False(groups.GroupsStorage.Groups.ContainsKey(id));
            // Delete must also have called Unmount on the repository, as the fake's recorded calls
            // show.
            Assert.Contains("Unmount", repository.Calls);
        }
    }
}
