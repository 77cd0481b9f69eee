/*
 * Checks, inside a started Core, that a configuration backup followed by a selective restore
 * brings back both kinds of O3E repository settings. One setting is written into each of two
 * configuration namespaces and backed up to a fresh temporary folder. Both settings are then
 * deleted and restored with a selection naming both ids, and the test reads them back through the
 * two repository services. The folder is removed in the finally block whether the asserts pass or
 * not.
 */
using System;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.CoreConfigurationBackupRestore;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;
using PlainO3E = Replay.Core.Contracts.O3E;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// The Core's configuration backup and restore, as the started Core runs them, for the O3E repositories.
    /// </summary>
    public class O3EConfigurationRestoreTests
    {
        [Fact]
        public void ARestoreBringsBackTheO3ERepositoriesChosen()
        {
            StartedCore.Run(() =>
            {
                // A new folder name on each run, so a backup from an earlier run cannot satisfy
                // the asserts.
                var backupFolder = Path.Combine(Path.GetTempPath(), "p4-backup-" + Guid.NewGuid().ToString("N"));
                var id = Guid.NewGuid();
                var plainId = Guid.NewGuid();
                // Phantom and plain repository settings live in separate child namespaces, each
                // keyed by the repository id as a string, which is the key the asserts look for.
                var repositories = Container.Current.Resolve<IConfigurationService>().OpenChildNamespace("R3PhantomRepositories");
                var plainRepositories = Container.Current.Resolve<IConfigurationService>().OpenChildNamespace("R3Repositories");
                repositories.WriteSingleSetting(id.ToString(), new O3ERepositoryConfiguration { Id = id, DisplayName = "Repository1" });
                plainRepositories.WriteSingleSetting(plainId.ToString(), new PlainO3E.O3ERepositoryConfiguration { Id = plainId, DisplayName = "Repository2" });
                var backupRestore = Container.Current.Resolve<ICoreBackupRestoreService>();
                var location = new ConfigurationBackupLocation { Path = backupFolder };
                try
                {
                    // Wait blocks until the backup has finished; the deletes below must come after
                    // it, or the backup would hold nothing to restore.
                    backupRestore.StartBackupServicesData(location).Wait();
                    repositories.DeleteSingleSetting(id.ToString());
                    plainRepositories.DeleteSingleSetting(plainId.ToString());

                    // The restore selection: a phantom repository is chosen by a backup
                    // configuration carrying only its id, and a plain one by a configuration
                    // carrying only its id.
                    var chosen = new RepositoryConfigurations();
                    chosen.O3EPhantomRepositoryConfigurationsCollection.Add(new O3ERepositoryBackupConfiguration { Id = id });
                    chosen.O3ERepositoryConfigurationsCollection.Add(new PlainO3E.O3ERepositoryConfiguration { Id = plainId });
                    backupRestore.StartRestoreServicesData(new CoreRestoreSettings { BackupLocation = location, Configurations = chosen }).Wait();

                    // The services are resolved after the restore, so each id among their
                    // configuration keys shows the restore wrote the setting back where the
                    // service reads it.
                    Assert.Contains(id.ToString(), Container.Current.Resolve<IO3ERepositoryService>().GetRepositoryConfigurations().Keys);
                    Assert.Contains(plainId.ToString(), Container.Current.Resolve<PlainO3E.IO3ERepositoryService>().GetRepositoryConfigurations().Keys);
                }
                finally
                {
                    // The folder exists only if the backup created it; the delete is recursive
                    // because the backup may have put files in it.
                    if (Directory.Exists(backupFolder))
                    {
                        Directory.Delete(backupFolder, true);
                    }
                }
            });
        }
    }
}
