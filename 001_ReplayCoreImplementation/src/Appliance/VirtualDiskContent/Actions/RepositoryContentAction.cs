/*
 * Fills a freshly provisioned repository disk. `PerformAction` first reads
 * `RepositoryContentParameters` and adds access paths to the disk. It then picks the first
 * partition's access path containing "DLDisks". It either creates a new repository sized to the
 * whole partition or appends one repository file of that size to an existing repository, and
 * finally updates the provisioning configuration. Failures that occur after the repository itself
 * has been created or expanded yield `SuccessWithError`, while any earlier exception yields
 * `Error`. `RollbackAction` removes the repository's directory on C: only when that directory is
 * empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Storage;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Contracts.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Appliance.Jobs;

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
    /// <summary>
    /// Defines a contract for an content action that configures repository virtual disk.
    /// </summary>
    public sealed class RepositoryContentAction : BaseContentAction
    {
        /// <summary>
        /// The access-path search compares against this name after upper-casing both sides, so
        /// "dldisks" or "DlDisks" in a path also match.
        /// </summary>
        public const string ApplianceDisksDirectoryName = "DLDisks";
        /// <summary>
        /// Formatted with a file index, for example 0 gives "File_0"; each repository file gets its
        /// own folder under the repository location.
        /// </summary>
        public const string RepositoryFileFolderTemplate = "File_{0}";

        private readonly IDvmRepositoryService _dvmRepositoryService;
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        /// Creates an instance of <see cref="RepositoryContentAction"/>.
        /// </summary>
        /// <param name="applianceProvisioningVolumeConfigurationManager"><see cref="IApplianceProvisioningVolumeConfigurationManager"/> for updating provisioning configuration.</param>
        /// <param name="msftStorageObjectsProvider"><see cref="IMsftStorageObjectsProvider"/> to obtain disk related <see cref="IStorageObject"/>s.</param>
        /// <param name="dvmRepositoryService"><see cref="IDvmRepositoryService"/> to interact with repositories.</param>
        /// <param name="repositoriesProvider"><see cref="IRepositoriesProvider"/> to obtain repositories.</param>
        /// <param name="msftStorageMetadataService"><see cref="IMsftStorageMetadataService"/> to obtain in-memory and persistent metadata from appliance disk.</param>
        /// <param name="cancellationToken">Cancellation token to cancel execution of content action.</param>
        /// <param name="diskName">Name of disk that this action related to.</param>
        public RepositoryContentAction(IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager, IMsftStorageObjectsProvider msftStorageObjectsProvider,
                                       IDvmRepositoryService dvmRepositoryService, IRepositoriesProvider repositoriesProvider, IMsftStorageMetadataService msftStorageMetadataService,
                                       CancellationToken cancellationToken, string diskName)
            : base(msftStorageObjectsProvider, msftStorageMetadataService, applianceProvisioningVolumeConfigurationManager, cancellationToken, diskName)
        {
            _dvmRepositoryService = dvmRepositoryService;
            _repositoriesProvider = repositoriesProvider;
        }

        /// <summary>
        /// Performs an action on the repository virtual disk content.
        /// </summary>
        /// <returns><see cref="VirtualDiskContentActionResult"/> with partition data</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a part of complex recovery logic")]
        public override VirtualDiskContentActionResult PerformAction()
        {
            // This initial Success value is replaced wholesale by the result of `CreateRepository`
            // or `ExpandRepository`; it only survives as the object the outer catch marks as
            // `Error` when a failure occurs before that assignment.
            var result
                = new VirtualDiskContentActionResult
                      {
                          ResultType = VirtualDiskContentActionResultType.Success
                      };

            try
            {
                var repositoryContentParameters = GetContentParameters<RepositoryContentParameters>(ApplianceLocalization.RepositoryContentParametersCastError);
                // A null or empty id selects creation; any other value is parsed later as a GUID
                // of an existing repository to expand.
                var createNewRepository = string.IsNullOrEmpty(repositoryContentParameters.RepositoryId);

                // Append access paths to the disk, so the directories can be created
                ApplyAccessPath();

                // Only the first partition of the disk is looked at, and its full size becomes the
                // repository file size.
                var disk = this.MsftStorageObjectsProvider.GetDiskByNumber(this.ContentRequest.DiskNumber);
                var partition = disk.GetFirstPartition();

                // Find the volume
                var repositoryLocation = partition.AccessPaths.First(x =>
                                                                     x.ToUpperInvariant().Contains(ApplianceDisksDirectoryName.ToUpperInvariant()));

                // The `First` call above throws when no access path contains "DLDisks"; the outer
                // catch turns that into an `Error` result, and neither repository operation runs.
                result = createNewRepository ? CreateRepository(repositoryContentParameters.RepositoryName, repositoryLocation, partition.Size, repositoryContentParameters.IsReplicationOnly)
                             : this.ExpandRepository(repositoryContentParameters.RepositoryId, repositoryLocation, partition.Size);

                // Update provisioning configuration
                try
                {
                    // This runs only after the repository call has returned. A failure here
                    // overwrites any `SuccessWithError` exception already recorded by the
                    // configuration write, so only the later exception is reported.
                    ConfigurationManager.UpdateProvisioningConfiguration(ContentRequest, DiskName);
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "Failed to update provisioning configuration after repository operation");

                    // Set error and warn that repository configuration cannot be consistent until scheduled configuration update occurs
                    result.ErrorException = exception;
                    result.ResultType = VirtualDiskContentActionResultType.SuccessWithError;
                }
            }
            catch (Exception exception)
            {
                // This catches every exception from the steps above, including a parameter cast
                // failure, a missing access path, a bad GUID, a missing repository, or a failed
                // create or append call. Each of these produces an `Error` result rather than
                // propagating to the caller.
                Logger.ErrorException(exception, "Failed to perform a content action on disk: {0}", DiskName);
                result.ErrorException = exception;
                result.ResultType = VirtualDiskContentActionResultType.Error;
            }

            return result;
        }

        /// <summary>
        /// Removes the repository directory if it exists and is empty.
        /// </summary>
        public override void RollbackAction()
        {
            // The base rollback runs first; the directory check below does not depend on whether
            // `PerformAction` ever succeeded.
            base.RollbackAction();
            var repositoryContentParameters = GetContentParameters<RepositoryContentParameters>(ApplianceLocalization.RepositoryContentParametersCastError);
            // The path is fixed to the C: drive plus the repository name, not the access path
            // found during `PerformAction`; for example, name "Repo1" gives C:\DLDisks\Repo1. An
            // expand request whose name is unset still produces a path from that name.
            var repositoryDirectory = string.Format(CultureInfo.InvariantCulture, @"C:\{0}\{1}", ApplianceDisksDirectoryName, repositoryContentParameters.RepositoryName);

            // The directory is deleted only when it holds no files or subdirectories, so recursive
            // deletion removes nothing but the empty directory itself.
            if (Directory.Exists(repositoryDirectory) && !Directory.EnumerateFileSystemEntries(repositoryDirectory).Any())
            {
                this.Logger.Debug("Repository directory is empty and can be removed");

                Directory.Delete(repositoryDirectory, recursive: true);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a part of complex recovery logic")]
        private VirtualDiskContentActionResult CreateRepository(string name, string repoFilesLocation, ulong size, bool isReplicationOnly)
        {
            var result
                = new VirtualDiskContentActionResult
                      {
                          ResultType = VirtualDiskContentActionResultType.Success
                      };

            // The replication-only flag is stored as the text "True" or "False" rather than as a
            // bool.
            var specification
                = new RepositorySpecification
                  {
                      Name = name,
                      IsReplicationOnly = isReplicationOnly ? Boolean.TrueString : Boolean.FalseString
                  };

            const int FirstFileNumber = 0;
            // A new repository always starts at index 0; for example, location C:\DLDisks\Repo1
            // gives C:\DLDisks\Repo1\File_0.
            var folderName = Path.Combine(repoFilesLocation, string.Format(CultureInfo.InvariantCulture, RepositoryFileFolderTemplate, FirstFileNumber));
            var repoFileSpecifications
                = new Collection<RepositoryFileSpecification>
                  {
                      new RepositoryFileSpecification
                      {
                          // Data and metadata share one folder, and the single file takes the
                          // whole partition size passed in by `PerformAction`.
                          DataPath = folderName,
                          MetadataPath = folderName,
                          Size = size
                      }
                  };

            Logger.Info("Creating repository. Repository name: {0}. Repository location: {1}. Repository size: {2}",
                        name, folderName, ByteCount.Format(size));
            // An exception here is not caught in this method; it reaches the outer catch in
            // `PerformAction`, the configuration write is skipped, and the result becomes `Error`.
            this._dvmRepositoryService.CreateNewRepository(specification, repoFileSpecifications);

            try
            {
                // Commit configuration
                this._dvmRepositoryService.WriteRepositoriesConfiguration();
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Failed to write repository configuration after create operation. This will result in inconsistent configuration until scheduled configuration update occurs");

                // Set error and warn that repository configuration cannot be consistent until scheduled configuration update occurs
                result.ErrorException = exception;
                // The repository exists at this point, so the outcome is reported as success with
                // an attached error rather than as a failure.
                result.ResultType = VirtualDiskContentActionResultType.SuccessWithError;
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a part of complex recovery logic")]
        private VirtualDiskContentActionResult ExpandRepository(string repositoryId, string repoFilesLocation, ulong size)
        {
            var result
                = new VirtualDiskContentActionResult
                      {
                          ResultType = VirtualDiskContentActionResultType.Success
                      };

            // `Guid.Parse` throws a `FormatException` on a non-GUID id, and an unknown id raises a
            // `ContentActionException`. Both reach the outer catch in `PerformAction` and yield
            // `Error`.
            if (!this._repositoriesProvider.DvmRepositories.TryGetValue(Guid.Parse(repositoryId), out var repository))
            {
                throw new ContentActionException(ApplianceLocalization.NoRepositoryToExpand);
            }

            var existingRepoFiles = repository.Configuration.FileConfigurations.Count;
            // The new folder index equals the current file count; for example, a repository with 2
            // file configurations gets File_2.
            var folderName = Path.Combine(repoFilesLocation, string.Format(CultureInfo.InvariantCulture, RepositoryFileFolderTemplate, existingRepoFiles));

            var repoFileSpecifications
                = new Collection<RepositoryFileSpecification>
                  {
                      new RepositoryFileSpecification
                      {
                          DataPath = folderName,
                          MetadataPath = folderName,
                          Size = size
                      }
                  };

            Logger.Info("Expanding repository. Repository name: {0}. Repository location: {1}. Expand size: {2}",
                        repository.Name, folderName, ByteCount.Format(size));

            // As with creation, a failure of the append is left to the caller's catch and skips
            // the configuration write below.
            this._dvmRepositoryService.AppendFiles(repository, repoFileSpecifications);

            try
            {
                // Commit configuration
                this._dvmRepositoryService.WriteRepositoriesConfiguration();
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Failed to write repository configuration after expand operation. This will result in inconsistent configuration until scheduled configuration update occurs");

                // Set error and warn that repository configuration cannot be consistent until scheduled configuration update occurs
                result.ErrorException = exception;
                // The files have already been appended, so the result stays a success carrying the
                // write exception.
                result.ResultType = VirtualDiskContentActionResultType.SuccessWithError;
            }

            return result;
        }
    }
}
