/*
 * Runs backup and restore of a Core's configuration through the started Core's
 * ICoreBackupRestoreService, resolved from Container.Current. One test backs up to a temporary
 * folder, checks the stored version and restores from that backup. The other backs up into a new
 * repository's data path, then runs a RestoreProvisioningJobRequest for that volume's mount point
 * and expects the job to succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.CoreConfigurationBackupRestore;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// Backing up a new Core's configuration and restoring it, as the started Core does.
    /// </summary>
    public class CoreConfigurationRestoreTests
    {
        [Fact]
        public void ANewCoresConfigurationIsBackedUpAndRestored()
        {
            StartedCore.Run(() =>
            {
                // Each run gets its own folder from a Guid, and finally deletes it recursively
                // even if the backup or restore throws.
                var folder = Path.Combine(Path.GetTempPath(), "p7-configuration-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var service = Container.Current.Resolve<ICoreBackupRestoreService>();
                    var location = new ConfigurationBackupLocation { Path = folder };
                    // Wait blocks until the backup task ends, so the version check reads a
                    // finished backup; a failure inside the task surfaces here as an
                    // AggregateException.
                    service.StartBackupServicesData(location).Wait();
                    service.ValidateCoreConfigurationVersion(folder);

                    // Every service takes back what it saved (the transfer queue refused its new Core's settings).
                    service.StartRestoreServicesData(new CoreRestoreSettings { BackupLocation = location, Configurations = new RepositoryConfigurations() }).Wait();
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }

        [Fact]
        public void ABackupInARepositoryVolumeIsFoundAndRestoredByTheAppliance()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The backup goes into the data path of the repository's first file configuration.
                var dataPath = repository.Configuration.FileConfigurations.First().Specification.DataPath;
                var service = Container.Current.Resolve<ICoreBackupRestoreService>();
                service.StartBackupServicesData(new ConfigurationBackupLocation { Path = dataPath }).Wait();
                // Throws if the backup is not at the data path where it was just written.
                service.ValidateCoreConfigurationLocation(dataPath);

                // The job gets the parent directory of the data path as its mount point, so it
                // must look below the mount point to find the backup.
                var job = DvmRepositoryCreationTests.RunJob(new RestoreProvisioningJobRequest { RepositoryVolumeMountPoints = new List<string> { Path.GetDirectoryName(dataPath) } });

                Assert.Equal(JobStatus.Succeeded, job.Status);
            });
        }
    }
}
