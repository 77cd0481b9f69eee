/*
 * Restores appliance core configuration from a backup found on repository volumes. The job action
 * searches the request's mount points, recursing into subdirectories, for the directory holding
 * the backup file, validates it, and reads repository directories from it. Those directories are
 * grouped by repository GUID into distinct file configuration IDs. Each group becomes a repository
 * configuration whose file configurations need exactly one data and one metadata directory. The
 * assembled settings pass a version check and are handed to a restore action that the job waits on
 * before setting the success phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.CoreConfigurationBackupRestore;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    /// <summary>
    /// Cancellation is checked only at two points in DoAction: before the volume search and before
    /// the version check.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RasrRestore,
        JobKind = BackgroundJobKind.NORMAL,
        IsCancelable = true,
        JobProgressUnitName = "none")]
    public sealed class RestoreApplianceConfigurationJob : ChildBackgroundJob, IRestoreApplianceConfigurationJob
    {
        /// <summary>
        /// Name of the file whose presence marks the directory holding the configuration backup; it
        /// is matched exactly as written.
        /// </summary>
        private const string ApplianceBackupFileName = "AppRecovery\u200BCore\u200BConfiguratio\u200BnBackup.xml";

        public RestoreApplianceConfigurationJob(RestoreApplianceConfigurationJobRequest request)
            : base(request)
        {
            this.Summary = ApplianceLocalization.RestoreApplianceConfigurationJobSummary;
        }

        public RestoreApplianceConfigurationJobRequest Request
        {
            get
            {
                // The as-cast yields null instead of throwing when the stored request is of
                // another type.
                return base.Request as RestoreApplianceConfigurationJobRequest;
            }
        }

        [ExternalDependency]
        public IDvmRepositoryService DvmRepositoryService { get; set; }

        [ExternalDependency]
        public ICoreBackupRestoreService CoreBackupRestoreService { get; set; }

        #region Overrides of ChildBackgroundJobBase

        protected override Action JobActionInternal
        {
            get
            {
                return this.DoAction;
            }
        }

        protected override void InitializeJobInternal()
        {
            // Currently there is no initialization for this job
        }

        #endregion

        private void DoAction()
        {
            // Checked first so a job canceled before it starts does not begin scanning volumes.
            this.CancellationToken.ThrowIfCancellationRequested();
            var backupDirectoryPath = GetApplianceConfigurationPath(
                this.Request.RepositoryVolumeMountPoints);

            // Null means no mount point or any subdirectory of one contains the backup file.
            if (string.IsNullOrEmpty(backupDirectoryPath))
            {
                throw new InvalidOperationException(
                    ApplianceLocalization.BackupLocationNotFoundError);
            }

            this.Logger.Debug(
                "Gathering information about repositories from the location '{0}'.",
                backupDirectoryPath);

            var backupLocation = new ConfigurationBackupLocation
            {
                Path = backupDirectoryPath
            };

            this.Phase = ApplianceLocalization.RestoreApplianceConfigurationJobValidateBackupLocationPhase;
            // The path is validated before repositories are read from it; the phase moves to
            // restoring only after validation returns.
            this.CoreBackupRestoreService.ValidateBackupPath(backupLocation);
            this.Phase = ApplianceLocalization.RestoreApplianceConfigurationJobRestoringConfigurationPhase;

            var validationResult = this.DvmRepositoryService.ReadRepositoriesFromBackupLocation(backupLocation);

            // Only the keys, the RepositoryDirectory entries, are used; one repository has several
            // entries, for data and metadata per file configuration.
            var repositoryDirectories = validationResult.Directories.Keys.ToList();

            var repositoryToFileAssociation = BuildRepositoryToFileAssociation(repositoryDirectories);

            var configurations = new RepositoryConfigurations();

            // One repository configuration is built per distinct repository GUID, in first-seen
            // order.
            foreach (var configurationGuid in repositoryToFileAssociation.Keys)
            {
                var repositoryConfiguration = this.BuildRepositoryConfiguration(
                    configurationGuid,
                    repositoryDirectories,
                    repositoryToFileAssociation);

                configurations.RepositoryConfigurationsCollection.Add(repositoryConfiguration);
            }

            var settings = new CoreRestoreSettings
            {
                BackupLocation = backupLocation,
                Configurations = configurations
            };

            this.CancellationToken.ThrowIfCancellationRequested();
            // The version check runs after all configurations are built, so a missing data or
            // metadata directory is reported before a version mismatch.
            this.CoreBackupRestoreService.ValidateCoreConfigurationVersion(settings.BackupLocation.Path);

            var action = this.CoreBackupRestoreService.StartRestoreServicesData(settings);

            // Blocks until the restore finishes, so the success phase is set only after it
            // completes.
            action.Wait();

            this.Phase = ApplianceLocalization.SuccessFinishedPhase;
        }

        /// <summary>
        /// Groups file IDs by repository without duplicates; e.g. (R1,F1,Data), (R1,F1,Metadata),
        /// (R1,F2,Data) give {R1: [F1, F2]}, since data and metadata entries for the same file
        /// collapse into one ID.
        /// </summary>
        private static Dictionary<Guid, List<Guid>> BuildRepositoryToFileAssociation(
            IEnumerable<RepositoryDirectory> repositoryDirectories)
        {
            var repositoryToFileMap = new Dictionary<Guid, List<Guid>>();
            foreach (var repositoryDirectory in repositoryDirectories)
            {
                var repositoryId = repositoryDirectory.RepositoryGuid;
                var fileId = repositoryDirectory.FileConfigurationId;

                if (!repositoryToFileMap.ContainsKey(repositoryId))
                {
                    repositoryToFileMap[repositoryId] =
                        new List<Guid> { fileId };
                }
                else if (repositoryToFileMap[repositoryId].All(x => x != fileId))
                {
                    repositoryToFileMap[repositoryId].Add(fileId);
                }
            }
            return repositoryToFileMap;
        }

        private RepositoryConfiguration BuildRepositoryConfiguration(
            Guid repositoryGuid,
            IList<RepositoryDirectory> repositoriesDirectories,
            Dictionary<Guid, List<Guid>> filesToRepositoryAssociation)
        {
            // The first entry for the GUID supplies the repository name; the GUID came from this
            // same list, so First finds a match.
            var repositoryDirectory = repositoriesDirectories.First(x => x.RepositoryGuid == repositoryGuid);

            var repositoryConfiguration = new RepositoryConfiguration
            {
                Id = repositoryGuid,
                Specification = new RepositorySpecification
                {
                    Name = repositoryDirectory.RepositoryName
                }
            };

            var fileIdentifiers = filesToRepositoryAssociation[repositoryGuid];

            foreach (var fileConfigurationId in fileIdentifiers)
            {
                var fileConfiguration = new RepositoryFileConfiguration
                {
                    Id = fileConfigurationId,
                    Specification = new RepositoryFileSpecification()
                };

                // SingleOrDefault returns null when no data entry matches, which leads to the
                // localized error below, and throws InvalidOperationException if two entries share
                // repository, file ID and type.
                var dataDirectory = repositoriesDirectories.SingleOrDefault(
                    x =>
                        x.RepositoryGuid == repositoryGuid && x.FileConfigurationId == fileConfigurationId &&
                        x.PathType == RepositoryDirectoryType.Data);

                if (dataDirectory == null)
                {
                    var errorMessage = SafeFormatter.Format(
                        provider: ApplianceLocalization.Culture,
                        template: ApplianceLocalization.RepositoryDataFileNotFoundError,
                        parameters: new object[] { repositoryDirectory.RepositoryName });
                    throw new InvalidOperationException(errorMessage);
                }

                // Same lookup as for data, now requiring a metadata entry for the same repository
                // and file ID.
                var metadataDirectory = repositoriesDirectories.SingleOrDefault(
                    x =>
                        x.RepositoryGuid == repositoryGuid && x.FileConfigurationId == fileConfigurationId &&
                        x.PathType == RepositoryDirectoryType.Metadata);

                if (metadataDirectory == null)
                {
                    string errorMessage = SafeFormatter.Format(
                        provider: ApplianceLocalization.Culture,
                        template: ApplianceLocalization.RepositoryMetadataFileNotFoundError,
                        parameters: new object[] { repositoryDirectory.RepositoryName });
                    throw new InvalidOperationException(errorMessage);
                }

                // The specification is filled only after both directories are found, so a file
                // configuration is never added with just one path.
                fileConfiguration.Specification.DataPath = dataDirectory.Path;
                fileConfiguration.Specification.MetadataPath = metadataDirectory.Path;

                repositoryConfiguration.FileConfigurations.Add(fileConfiguration);
                this.Logger.Debug(
                    "Add file configuration:\n" +
                    "\tRepository ID: {0}\n" +
                    "\tFile configuration ID: {1}\n" +
                    "\tData path: {2}\n" +
                    "\tMetadata path: {3}",
                    repositoryGuid,
                    fileConfigurationId,
                    dataDirectory.Path,
                    metadataDirectory.Path);
            }

            return repositoryConfiguration;
        }

        /// <summary>
        /// Depth-first search over the given paths. Each mount point is first checked for the
        /// backup file directly, and otherwise its subdirectories are searched recursively. The
        /// first match in enumeration order wins, and the directory path is returned rather than
        /// the file path. A path that does not exist makes EnumerateDirectories throw
        /// DirectoryNotFoundException.
        /// </summary>
        private static string GetApplianceConfigurationPath(
            IEnumerable<string> potentialPaths)
        {
            foreach (var mountPoint in potentialPaths)
            {
                var configurationPath = Path.Combine(mountPoint, ApplianceBackupFileName);

                if (File.Exists(configurationPath))
                {
                    return mountPoint;
                }

                var repositoryDirectory = new DirectoryInfo(mountPoint);

                // The recursive call returns a directory that already holds the backup file, so
                // the check below only confirms it.
                var nestedPath =
                    GetApplianceConfigurationPath(
                        repositoryDirectory.EnumerateDirectories().Select(d => d.FullName));

                if (!string.IsNullOrEmpty(nestedPath))
                {
                    configurationPath = Path.Combine(nestedPath, ApplianceBackupFileName);

                    if (File.Exists(configurationPath))
                    {
                        return nestedPath;
                    }
                }
            }
            // Null when nothing matched, including when the list of paths is empty.
            return null;
        }
    }
}
