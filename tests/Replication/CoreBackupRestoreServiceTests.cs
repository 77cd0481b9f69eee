/*
 * Checks the folder validation of CoreBackupRestoreService against real directories under a
 * per-test temporary root. A folder without a backup is not a configuration location, a missing
 * folder gives DirectoryNotFoundException, and an unset path gives ArgumentException. An existing
 * folder is a valid backup path and is left empty by the check. The constructor creates the target
 * folder, and Dispose removes the whole root.
 */
using System;
using System.IO;
using Replay.Core.Implementation.CoreConfigurationBackupRestore;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CoreBackupRestoreServiceTests : IDisposable
    {
        /// <summary>
        /// The root holds both the target folder and the service's configuration folder, so one
        /// recursive delete clears both.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "core-backup-restore-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;

        public CoreBackupRestoreServiceTests()
        {
            _folder = Path.Combine(_root, "target");
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void AFolderWithoutABackupIsNoConfigurationLocation()
        {
            var service = CreateService();

            // An existing but empty folder makes CoreConfigurationExists false and makes
            // ValidateCoreConfigurationLocation throw FileNotFoundException, not
            // DirectoryNotFoundException.
            Assert.False(service.CoreConfigurationExists(_folder));
            Assert.Throws<FileNotFoundException>(() => service.ValidateCoreConfigurationLocation(_folder));
        }

        [Fact]
        public void AMissingFolderIsReportedAsSuch()
        {
            var service = CreateService();

            Assert.Throws<DirectoryNotFoundException>(() => service.ValidateCoreConfigurationLocation(Path.Combine(_folder, "missing")));
            Assert.Throws<DirectoryNotFoundException>(() => service.ValidateBackupPath(new ConfigurationBackupLocation { Path = Path.Combine(_folder, "missing") }));
        }

        [Fact]
        public void AnExistingWritableFolderIsAValidBackupPath()
        {
            var service = CreateService();

            service.ValidateBackupPath(new ConfigurationBackupLocation { Path = _folder });

            // Validation must leave no file or folder behind in the target, checked through all
            // subdirectories.
            Assert.Empty(Directory.GetFileSystemEntries(_folder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ABackupPathMustBeGiven()
        {
            var service = CreateService();

            Assert.Throws<ArgumentException>(() => service.ValidateBackupPath(new ConfigurationBackupLocation()));
        }

        private CoreBackupRestoreService CreateService()
        {
            // Only the configuration service and CoreConfigurationValidationFactory are supplied
            // and the other dependencies are null, so the checks tested here complete without
            // them.
            return new CoreBackupRestoreService(
                new ConfigurationService(Path.Combine(_root, "configuration")),
                null, null, null, null, null, null, new CoreConfigurationValidationFactory(), null);
        }
    }
}
