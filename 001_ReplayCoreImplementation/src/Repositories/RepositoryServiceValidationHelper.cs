/*
 * Validates repository storage locations, local folders or network shares, and throws
 * RepositorySpecificationException, ArgumentException or InvalidOperationException when a location
 * is unusable. Public entry points such as VerifyFileSpecifications,
 * VerifyLocalRepositoryFilesSpecification and VerifyNetworkRepositoryFilesSpecification each run a
 * fixed chain of private checks: size first, then path-text rules (empty, root, leading spaces,
 * trailing dots), duplicates, reachability, credentials, host consistency, free space, file-system
 * limits and sector size. The directory checks for existing repositories map a UNC path to a
 * drive, look for the expected configuration files, and unmap the drive before returning. Several
 * checks gather every offending path into one message built by
 * GetErrorMessageForNumberOfInvalidPaths. The only fields are readonly services set in the
 * constructor, so calls share no mutable state.
 */
namespace Replay.Core.Implementation.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;

    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.NetworkAccess;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Utilities.Converters;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Implementation.Cluster.FailoverCluster;
    using Replay.Common.Implementation.NetworkAccess;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.Implementation.Utilities.IOWrappers;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.CoreConfigurationBackupRestore;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Repositories.Exceptions;
    using Replay.Core.Implementation.Agents.Configuration;
    using Replay.Core.Implementation.Utilities.Storage;
    using Replay.Core.NativeWrapper.DedupeVolumeManager;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Contains all the necessary validation logic for the repository specifications and permissions.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Refactoring is planed")]
    public class RepositoryServiceValidationHelper : IRepositoryServiceValidationHelper
    {
        /// <summary>
        /// The min repository size.
        /// </summary>
        public const ulong MinRepositorySize = 256 * 1000 * 1024;

        /// <summary>
        /// The repository metadata size ratio.
        /// </summary>
        public const double RepositoryMetadataSizeRatio = 0.08;

        /// <summary>
        /// The format of a single error description line.
        /// </summary>
        private const string DashFormatErrorDescription = " - {0}";

        /// <summary>
        /// The default retry count for authenticating network path.
        /// </summary>
        private const int DefaultRetryCount = 3;

        /// <summary>
        /// The default retry interval for authenticating network path.
        /// </summary>
        private const int DefaultRetryInterval = 1000;

        /// <summary>
        /// The mount point selector service.
        /// </summary>
        private readonly Replay.Common.Contracts.Win32Api.IMountPointSelectorService _mountPointSelectorService;

        /// <summary>
        /// Disk information service
        /// </summary>
        private readonly IDiskInformation _diskInformation;

        /// <summary>
        /// Win32 API service.
        /// </summary>
        private readonly Replay.Common.Contracts.Win32Api.IWin32 _win32;

        /// <summary>
        /// The io facade.
        /// </summary>
        private readonly IIOFacade _ioFacade;

        /// <summary>
        /// The network share mapper.
        /// </summary>
        private readonly INetworkShareMapper _networkShareMapper;

        /// <summary>
        /// The metadata cache service.
        /// </summary>
        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// The agents provider.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;

        /// <summary>
        /// The repositories provider.
        /// </summary>
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        /// <see cref="IFreeSpaceRetriever"/> instance
        /// </summary>
        private readonly IFreeSpaceRetriever _freeSpaceRetriever;

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryServiceValidationHelper"/> class.
        /// </summary>
        /// <param name="networkShareMapper">
        /// The network mapper service.
        /// </param>
        /// <param name="mountPointSelectorService">
        /// The mount point selector service.
        /// </param>
        /// <param name="diskInformation">
        /// The disk information.
        /// </param>
        /// <param name="win32">
        /// Win32 API service.
        /// </param>
        /// <param name="ioFacade">
        /// The io facade.
        /// </param>
        /// <param name="metadataCacheService">
        /// The metadata cache service.
        /// </param>
        /// <param name="agentsProvider">
        /// The agents provider.
        /// </param>
        /// <param name="repositoriesProvider">
        /// The repositories provider.
        /// </param>
        /// <param name="freeSpaceRetrieverFactory">
        /// <see cref="IFreeSpaceRetriever"/> factory
        /// </param>
        public RepositoryServiceValidationHelper(
            INetworkShareMapper networkShareMapper,
            Replay.Common.Contracts.Win32Api.IMountPointSelectorService mountPointSelectorService,
            IDiskInformation diskInformation,
            Replay.Common.Contracts.Win32Api.IWin32 win32,
            Replay.Common.Implementation.Utilities.IOWrappers.IIOFacade ioFacade,
            IMetadataCacheService metadataCacheService,
            IAgentsProvider agentsProvider,
            IRepositoriesProvider repositoriesProvider,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory)
        {
            _mountPointSelectorService = mountPointSelectorService;
            _diskInformation = diskInformation;
            _win32 = win32;
            _ioFacade = ioFacade;
            _networkShareMapper = networkShareMapper;
            _agentsProvider = agentsProvider;
            _repositoriesProvider = repositoriesProvider;
            _metadataCacheService = metadataCacheService;
            // The free-space retriever is created once, from the factory's Win API variant, and
            // every network free-space check in IsNetworkFolderHasEnoughFreeSpace goes through
            // this instance.
            _freeSpaceRetriever = freeSpaceRetrieverFactory.CreateWinApiRetriever();
        }

        /// <summary>
        /// The validate directories for unc paths.
        /// </summary>
        /// <param name="directories">
        /// The directories.
        /// </param>
        public void ValidateDirectoriesForUncPaths(IEnumerable<RepositoryDirectory> directories)
        {
            // GetDirectoriesWithDifferentPathTypes fills this list as a side effect, adding one
            // localized description for each offending data/metadata pair it finds.
            var errorDescriptions = new List<string>();
            // ToArray drives the lazy iterator to the end at this point, and that is what fills
            // errorDescriptions. If the sequence stayed deferred, the message below would be built
            // before any description had been added.
            var directoriesWithDifferentPathTypes =
                GetDirectoriesWithDifferentPathTypes(directories, errorDescriptions).ToArray();

            // Only directories that share a FileConfigurationId with exactly one other directory
            // are inspected. An empty input, or directories without a partner, return here without
            // throwing.
            if (directoriesWithDifferentPathTypes.Length == 0)
            {
                return;
            }

            // The count is of directories, two for each bad pair, while the descriptions are one
            // per pair. For example, one mixed network/local pair produces a header that reports 2
            // invalid paths, followed by a single ' - ' line.
            var errorMessage = GetErrorMessageForNumberOfInvalidPaths(
                directoriesWithDifferentPathTypes.Length,
                errorDescriptions);

            throw new RepositorySpecificationException(errorMessage);
        }

        /// <summary>
        /// The is directory for repository valid.
        /// </summary>
        /// <param name="directory">
        /// The directory.
        /// </param>
        /// <param name="mapUncPath">
        /// unc path mapped to local drive
        /// </param>
        /// <param name="throwException">Rethrow the exception on failure</param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool IsDirectoryForRepositoryValid(RepositoryDirectory directory, bool mapUncPath = false, bool throwException = false)
        {
            // Checks an existing repository directory in stages and returns false at the first
            // stage that fails: optional UNC mapping, existence, write permission for UNC paths,
            // required files when both GUIDs are set, then a search for a configuration file whose
            // GUID equals RepositoryGuid. Only that match returns true. Failures are logged. When
            // throwException is set, access, I/O, Win32 and InvalidOperation exceptions are
            // rethrown instead of becoming false.
            string pathToCheck = directory.Path;
            // Records whether a drive mapping was created, so the finally block unmaps it on every
            // exit path, including early returns and rethrown exceptions.
            bool mapped = false;

            try
            {
                // Mapping happens only when the caller asks for it. Otherwise a UNC path is
                // checked directly and pathToCheck keeps the original path.
                if (directory.IsUncPath && mapUncPath)
                {
                    // map the UNC Path to a local drive
                    pathToCheck = this._networkShareMapper.MapNetworkPathToLocalDrive(directory.Path, directory.NetworkUserName, directory.NetworkPassword);
                    // A null or blank result means no drive was mapped. mapped stays false, so the
                    // finally block does not try to unmap anything.
                    mapped = !string.IsNullOrWhiteSpace(pathToCheck);
                    if (!mapped)
                    {
                        _logger.Error("Cannot map the network path {0}", directory.Path);
                        return false;
                    }
                }

                // After mapping, existence is tested on the mapped drive path, not on the UNC
                // path.
                if (!this._ioFacade.Directory.Exists(pathToCheck))
                {
                    _logger.Error("The repository directory {0} doesn't exist", pathToCheck);
                    return false;
                }

                // Write permission is tested against the original UNC path with the directory's
                // own credentials, not against the mapped drive. Local directories skip this test.
                if (directory.IsUncPath && !this._networkShareMapper.HasWritePermissions(directory.Path, directory.NetworkUserName, directory.NetworkPassword))
                {
                    _logger.Error("The user '{0}' does not have write permissions for the directory '{1}'", directory.NetworkUserName, directory.Path);
                    return false;
                }

                try
                {
                    // The required-files check runs only when both RepositoryGuid and
                    // FileConfigurationId are set. If either is Guid.Empty, the method goes
                    // straight to the configuration-file search.
                    if (!directory.RepositoryGuid.Equals(Guid.Empty) && !directory.FileConfigurationId.Equals(Guid.Empty))
                    {
                        if (!this.IsRepositoryPathValidAndPermitted(pathToCheck, directory.PathType))
                        {
                            _logger.Error("The repository directory {0} doesn't contain all the required {1} files", pathToCheck, directory.PathType);
                            return false;
                        }
                    }

                    // Candidate configuration files are named with a repositories_ prefix and an
                    // .xml extension. A file whose remaining name does not parse as a GUID is
                    // skipped.
                    var fileNames = this._ioFacade.Directory.GetFiles(pathToCheck, "repositories_*.xml");
                    foreach (var repositoryFile in fileNames)
                    {
                        var repositoryFilenameWithoutExtension = this._ioFacade.Path.GetFileNameWithoutExtension(repositoryFile);
                        Guid repositoryFileGuid;

                        // The prefix is removed from the file name without extension and the rest
                        // is parsed as a GUID. Only an exact match with the directory's
                        // RepositoryGuid makes the directory valid.
                        if (Guid.TryParse(repositoryFilenameWithoutExtension.Replace("repositories_", string.Empty), out repositoryFileGuid))
                        {
                            if (repositoryFileGuid.Equals(directory.RepositoryGuid))
                            {
                                return true;
                            }
                        }
                    }

                    // Reached when no configuration file matched. Execution then falls through to
                    // return false.
                    _logger.Error("The repository directory {0} doesn't contain a valid configuration file", pathToCheck);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access or I/O errors while listing the folder are logged. They become a
                    // false result unless throwException asks for the exception to propagate, and
                    // the IOException handler below follows the same rule.
                    _logger.ErrorException(ex, "Unable to read the repository configuration file");
                    if (throwException)
                    {
                        throw;
                    }
                }
                catch (IOException ex)
                {
                    _logger.ErrorException(ex, "Unable to read the repository configuration file");
                    if (throwException)
                    {
                        throw;
                    }
                }

                return false;
            }
            catch (Win32Exception ex)
            {
                // Win32Exception and InvalidOperationException from mapping, permission or
                // existence checks arrive here. They are logged with the network-share
                // reachability message, and then the same throwException rule applies.
                _logger.ErrorException(ex, RepositoriesLocalization.NetworkShareReachabilityCheckFailed, directory.Path);
                if (throwException)
                {
                    throw;
                }
            }
            catch (InvalidOperationException ex)
            {
                _logger.ErrorException(ex, RepositoriesLocalization.NetworkShareReachabilityCheckFailed, directory.Path);
                if (throwException)
                {
                    throw;
                }
            }
            finally
            {
                // When mapped is true, pathToCheck holds the mapped drive, so this removes exactly
                // the mapping made above.
                if (mapped)
                {
                    // free resources -- unmap the network path
                    _networkShareMapper.UnmapNetworkPath(pathToCheck);
                }
            }

            // Reached only after an outer exception was logged and not rethrown.
            return false;
        }

        /// <summary>
        /// The get directories with invalid paths.
        /// </summary>
        /// <param name="directories">
        /// The directories.
        /// </param>
        /// <returns>
        /// Collection of in valid local or network directories for a repository(s).
        /// </returns>
        public IEnumerable<RepositoryDirectory> GetDirectoriesWithInvalidPaths(IEnumerable<RepositoryDirectory> directories)
        {
            // Collects the directories that pass the individual check, so they can be checked
            // again afterwards as data/metadata pairs.
            var validDirectories = new List<RepositoryDirectory>();

            // This method is a lazy iterator. Each directory is validated, with UNC paths mapped
            // to a drive, only when the caller enumerates it, and invalid directories are yielded
            // straight away.
            foreach (var directory in directories)
            {
                // UNC mapping is switched on here, so UNC directories are checked through a mapped
                // drive rather than through the share path.
                if (this.IsDirectoryForRepositoryValid(directory, true))
                {
                    validDirectories.Add(directory);
                }
                else
                {
                    yield return directory;
                }
            }

            // Only directories that passed go into the pair check. If one member of a pair already
            // failed, its partner is alone in its FileConfigurationId group and is not reported
            // again. Pair errors are yielded without descriptions, because no list is passed.
            foreach (var directory in GetDirectoriesWithDifferentPathTypes(validDirectories))
            {
                yield return directory;
            }
        }

        /// <summary>
        /// The is repository path valid and permitted.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="directoryType">
        /// The Repository Directory Type.
        /// </param>
        /// <returns>
        /// Returns true if the repository directory was found at the specified path.
        /// </returns>
        public bool IsRepositoryPathValidAndPermitted(string path, RepositoryDirectoryType directoryType)
        {
            // Returns false before listing any files when the folder is missing or not writable.
            if (!_ioFacade.Directory.Exists(path) || !_ioFacade.Directory.HasWritePermissions(path))
            {
                return false;
            }

            var filesCount = 0;
            var filesExpectedCount = 0;
            IEnumerable<string> files;

            try
            {
                // Listing errors caused by denied access or I/O are reported as false rather than
                // thrown.
                files = _ioFacade.Directory.GetFiles(path);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }

            // Builds the list of extensions without their leading dot and drops files that have no
            // extension. For example, 'file.abc' gives 'abc'. The sequence is deferred and
            // evaluated inside Count below.
            var fileExtensions =
                files.Select(file => _ioFacade.Path.GetExtension(file))
                     .Where(extension => !string.IsNullOrEmpty(extension))
                     .Select(extension => extension.TrimStart(new[] { '.' }));

            // Each extension that names a member of the matching enum, compared without regard to
            // case, counts once. For any directory type other than Data or Meta, both counts stay
            // zero, so the method returns true as soon as the folder exists and is writable.
            switch (directoryType)
            {
                case RepositoryDirectoryType.Data:
                    filesExpectedCount = Enum.GetValues(typeof(RepositoryDataConfigFile)).Length;
                    filesCount = fileExtensions.Count(TryParseRepositoryFileExtension<RepositoryDataConfigFile>);
                    break;
                case RepositoryDirectoryType.Meta:
                    filesExpectedCount = Enum.GetValues(typeof(RepositoryMetadataConfigFile)).Length;
                    filesCount = fileExtensions.Count(TryParseRepositoryFileExtension<RepositoryMetadataConfigFile>);
                    break;
            }

            // Validity requires an exact count match. With a three-member enum, three matching
            // files pass, while a missing file (count 2) or a second file with an already counted
            // extension (count 4) fails.
            return filesExpectedCount == filesCount;
        }

        /// <summary>
        /// The verify file specifications.
        /// </summary>
        /// <param name="filesSpecification">
        /// The file specification.
        /// </param>
        public void VerifyFileSpecifications(RepositoryFilesSpecification filesSpecification)
        {
            // Size is checked first, so an undersized specification is rejected before any disk or
            // network access.
            VerifyRepositorySize(filesSpecification.FileSpecifications);

            // One specification flagged CreateOnCifs sends the whole set down the network branch.
            // Otherwise every specification goes through the local checks, and those checks reject
            // network specifications.
            if (filesSpecification.FileSpecifications.Any(specification => specification.CreateOnCifs))
            {
                this.VerifyNetworkPathUsed(filesSpecification);
                this.ValidateWritePermissionsForNetworkShare(filesSpecification.FileSpecifications);
            }
            else
            {
                this.VerifyLocalPathsUsed(filesSpecification);
            }

            // The sector-size check runs last on both branches and looks only at specifications
            // with unbuffered write caching.
            ValidateSectorSize(filesSpecification.FileSpecifications);
        }

        /// <summary>
        /// Verify the credentials for the specifications.
        /// </summary>
        /// <param name="filesSpecification">The repository specification.</param>
        public void VerifyNetworkCredentials(RepositoryFilesSpecification filesSpecification)
        {
            // Every specification must be a network one. A single local specification rejects the
            // whole set with ArgumentException before any authentication is tried.
            if (filesSpecification.FileSpecifications.Any(x => !x.IsNetworkSpecification))
            {
                throw new ArgumentException(RepositoriesLocalization.RepositorySpecificationIsNotNetworkFolder);
            }

            foreach (var spec in filesSpecification.FileSpecifications)
            {
                try
                {
                    // An authentication failure arrives as NetworkRepositoryUnreachableException
                    // and is rewrapped as InvalidOperationException with a message naming the data
                    // path. A MultipleConnectionsException that remains after the retries is not
                    // caught here and propagates unchanged.
                    this.VerifyNetworkCredentials(spec.DataPath, spec.NetworkUserName, spec.NetworkPassword);
                }
                catch (NetworkRepositoryUnreachableException ex)
                {
                    throw new InvalidOperationException(
                            SafeFormatter.Format(
                                RepositoriesLocalization.Culture,
                                RepositoriesLocalization.CouldNotAuthenticateToDataPathNetworkLocation,
                                spec.DataPath),
                            ex);
                }

                // The metadata location is authenticated separately, with the same credentials,
                // only when its path differs from the data path; the comparison is ordinal.
                if (spec.DataPath != spec.MetadataPath)
                {
                    try
                    {
                        this.VerifyNetworkCredentials(spec.MetadataPath, spec.NetworkUserName, spec.NetworkPassword);
                    }
                    catch (NetworkRepositoryUnreachableException ex)
                    {
                        throw new InvalidOperationException(
                                SafeFormatter.Format(
                                    RepositoriesLocalization.Culture,
                                    RepositoriesLocalization.CouldNotAuthenticateToMetadataPathNetworkLocation,
                                    spec.MetadataPath),
                                ex);
                    }
                }
            }
        }

        /// <summary>
        /// Verify the network credentials are valid.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        public void VerifyNetworkCredentials(string path, string userName, string password)
        {
            // retry counts down from 3 and the loop runs while it is not negative. With repeated
            // MultipleConnectionsException, the path is therefore tried up to four times, with a
            // 1000 ms sleep after each of the first three failures. The fourth failure, seen with
            // retry at 0, is rethrown.
            int retry = DefaultRetryCount;

            while (retry >= 0)
            {
                try
                {
                    this._networkShareMapper.AuthenticateNetworkPath(path, userName, password);

                    // Break out of while-loop if authentication is successful
                    break;
                }
                catch (MultipleConnectionsException ex)
                {
                    if (retry > 0)
                    {
                        _logger.DebugException(ex, "Authenticating of network path failed. Retrying...");
                        Thread.Sleep(DefaultRetryInterval);
                        retry--;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure ends the loop immediately. It is wrapped in
                    // NetworkRepositoryUnreachableException carrying the path, a generic
                    // repository name and the original exception. A second formatted message is
                    // stored under the TargetError data key.
                    var exception = new NetworkRepositoryUnreachableException(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.ErrorConnectingToNetworkLocation,
                            ex.Message),
                        RepositoriesLocalization.UnknownRepository,
                        path,
                        ex);

                    exception.Data["TargetError"] =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.CouldNotAuthenticateToNetworkLocationMessage,
                            ex.Message);
                    throw exception;
                }
            }
        }
        
        /// <summary>
        /// Verifies host consistency.
        /// </summary>
        /// <param name="newFileSpecifications">File specifications</param>
        public void VerifyHostConsistency(
            IEnumerable<RepositoryFileSpecification> newFileSpecifications)
        {
            // The form used for new repositories: no host is fixed in advance, so the first UNC
            // path in the specifications sets the host that every other UNC path must match.
            VerifyNetworkHostConsistencyInternal(ExtractDataAndMetadataPathsFrom(newFileSpecifications));
        }

        /// <summary>
        /// Verifies host consistency on repository edit.
        /// </summary>
        /// <param name="repo">Repository</param>
        /// <param name="newFileSpecifications">File specifications</param>
        public void VerifyHostConsistency(
            IDvmRepository repo,
            IEnumerable<RepositoryFileSpecification> newFileSpecifications)
        {
            // Stays null for a local repository, in which case the paths themselves decide the
            // reference host.
            Uri uri = null;
            var paths = ExtractDataAndMetadataPathsFrom(newFileSpecifications);

            // The repository's existing data and metadata locations get a trailing separator and
            // are checked together with the new paths. This means an existing network repository
            // cannot gain a location on another host or a local one, and an existing local
            // repository cannot gain a UNC location.
            paths.AddRange(repo.Files.Select(x => x.Specification.DataPath + Path.DirectorySeparatorChar));
            paths.AddRange(repo.Files.Select(x => x.Specification.MetadataPath + Path.DirectorySeparatorChar));

            if (repo.IsNetworkRepository)
            {
                // The URI of the first existing data path supplies the host that every UNC path
                // must match. First throws if the repository has no files.
                uri = new Uri(repo.Files.Select(x => x.Specification.DataPath).First());
            }

            VerifyNetworkHostConsistencyInternal(paths, uri, repo.Name);
        }

        /// <summary>
        /// The verify network share is reachable.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="userName">
        /// The repository's data file user name.
        /// </param>
        /// <param name="password">
        /// The repository's data file password.
        /// </param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception should be re-thrown outside the catch block")]
        public void VerifyNetworkShareIsReachable(string path, string userName, string password)
        {
            // validate a folder on the network share
            bool hasWritePermissionsToDataPath;

            // Any exception from the permission probe is treated as a negative answer. Unreachable
            // shares, rejected credentials and denied writes therefore all surface as the same
            // RepositorySpecificationException naming the path.
            try
            {
                hasWritePermissionsToDataPath = this._networkShareMapper.HasWritePermissions(path, userName, password);
            }
            catch (Exception)
            {
                hasWritePermissionsToDataPath = false;
            }

            if (!hasWritePermissionsToDataPath)
            {
                throw new RepositorySpecificationException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.NetworkShareReachabilityCheckFailed,
                        path));
            }
        }

        /// <summary>
        /// Verifies repository specification for local repository
        /// </summary>
        /// <param name="fileSpecifications">Repository specification data collection</param>
        public void VerifyLocalRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // The shared checks run first: minimum size, empty paths, root paths of local
            // specifications, leading spaces, duplicates within the set and against existing
            // repositories, and repository files already present at the targets.
            this.VerifyRepositoryFilesSpecification(fileSpecifications);

            if (fileSpecifications.Any(x => x.IsNetworkSpecification)) // There is already network repository and trying to create under one from network folders
            {
                throw new RepositorySpecificationException(
                    RepositoriesLocalization.CannotCreateLocalRepositoryFilesIfExistingRepositoryFilesAreNetwork);
            }

            // Called without a volume list, unlike the call from VerifyLocalPathsUsed, which
            // passes the volumes it has already read.
            this.VerifyLocalPathsAreReachable(fileSpecifications);
        }

        /// <summary>
        /// Verifies repository specification for network repository
        /// </summary>
        /// <param name="fileSpecifications">Repository specification data collection</param>
        public void VerifyNetworkRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // In the shared step, root paths are rejected only for local specifications, so a
            // network specification pointing at a bare share root gets through that step.
            this.VerifyRepositoryFilesSpecification(fileSpecifications);

            if (fileSpecifications.Any(x => !x.IsNetworkSpecification)) // There is already local repository and trying to create under one from network folders
            {
                throw new RepositorySpecificationException(
                    RepositoriesLocalization.NetworkAndLocalFileSpecificationsCannotBeMixed);
            }

            // For each specification in turn, credentials are proven on the metadata path, write
            // access on the data path, and then the data path's free space is compared with the
            // requested size. Each failure throws immediately, so later specifications are not
            // checked.
            foreach (var fileSpecification in fileSpecifications)
            {
                VerifyNetworkCredentials(fileSpecification.MetadataPath, fileSpecification.NetworkUserName,
                                         fileSpecification.NetworkPassword);
                VerifyNetworkShareIsReachable(fileSpecification.DataPath, fileSpecification.NetworkUserName,
                                              fileSpecification.NetworkPassword);

                ulong requiredSpace;
                // Example: 40 GB free and a 100 GB request give a requiredSpace of 60 GB, and that
                // amount appears formatted in the message.
                if (!IsNetworkFolderHasEnoughFreeSpace(fileSpecification.DataPath, fileSpecification.Size,
                                                       out requiredSpace))
                {
                    throw new RepositorySpecificationException(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.CannotCreateNetworkRepositoryFilesAdditionFreeSpaceIsRequired,
                            ByteCount.Format(requiredSpace),
                            fileSpecification.DataPath));
                }
            }
        }

        /// <summary>
        /// Validates the dedupe cache size.
        /// </summary>
        /// <param name="newSizeInBytes">The new size in bytes.</param>
        /// <param name="defaultDedupeCacheSize">Default dedupe cache size.</param>
        /// <exception cref="System.InvalidOperationException">If the specified size is less than the default size or greater than half of the available RAM.</exception>
        public void ValidateDedupeCacheSize(ulong newSizeInBytes, ulong defaultDedupeCacheSize)
        {
            // The lower bound is checked first, so an undersized value is rejected without
            // querying memory.
            if (newSizeInBytes < defaultDedupeCacheSize)
            {
                string exceptionMessage =
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.DedupeCacheSizeIsTooSmall,
                        ByteCount.Format(newSizeInBytes),
                        ByteCount.Format(defaultDedupeCacheSize));

                throw new InvalidOperationException(exceptionMessage);
            }

            // The upper bound is half of physical memory, using integer division. With 16 GB
            // installed, up to 8 GB is accepted, and 8 GB plus one byte throws.
            ulong physicalMemory = GetPhysicalMemory();

            if (newSizeInBytes > physicalMemory / 2)
            {
                string exceptionMessage =
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.DedupeCacheSizeExceedsAvailableRam,
                        ByteCount.Format(newSizeInBytes),
                        ByteCount.Format(physicalMemory));

                throw new InvalidOperationException(exceptionMessage);
            }
        }

        /// <summary>
        /// Validates the dedupe logging cache paths configuration.
        /// </summary>
        /// <param name="configuration">
        /// The repository Service Configuration.
        /// </param>
        public void ValidateDedupeCachePathsConfiguration(RepositoryServiceConfiguration configuration)
        {
            // Trailing separators are removed before the roots are taken. For example, 'E:\Cache\'
            // becomes 'E:\Cache', whose root is 'E:\'.
            List<string> validationPaths = new List<string>
            {
                configuration.PrimaryCachePath.TrimEnd(Path.DirectorySeparatorChar),
                configuration.SecondaryCachePath.TrimEnd(Path.DirectorySeparatorChar),
                configuration.CacheMetadataPath.TrimEnd(Path.DirectorySeparatorChar)
            };

            // Only the root of each path has to exist, not the cache folders themselves. The first
            // missing root throws and stops the check, so later paths are not examined.
            validationPaths
                .Select(p => _ioFacade.Path.GetPathRoot(p))
                .ForEach(p =>
                {
                    if (!_ioFacade.Directory.Exists(p))
                    {
                        string exceptionMessage =
                            SafeFormatter.Format(
                                RepositoriesLocalization.Culture,
                                RepositoriesLocalization.DedupeCacheLocationWrong,
                                p);

                        throw new InvalidOperationException(exceptionMessage);
                    }
                });
        }

        /// <summary>
        /// Gets physical memory size
        /// </summary>
        /// <returns>Physical memory size</returns>
        private ulong GetPhysicalMemory()
        {
            // The installed-memory query is preferred. When it fails with Win32ApiFailedException,
            // the total-physical-memory query is used instead, and any failure there becomes
            // InvalidOperationException with the RAM message. Other exception types from the first
            // query are not caught.
            try
            {
                return _win32.GetPhysicallyInstalledSystemMemory();
            }
            catch (Replay.Common.Contracts.Win32Api.Win32ApiFailedException)
            {
                try
                {
                    return _win32.GetTotalPhysicalMemory();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(RepositoriesLocalization.CannotGetRamAmount, ex);
                }
            }
        }

        /// <summary>
        /// The extract data paths and metadata paths from.
        /// </summary>
        /// <param name="fileSpecifications">
        /// The file specifications.
        /// </param>
        /// <returns>
        /// collection of file paths
        /// </returns>
        private static List<string> ExtractDataAndMetadataPathsFrom(IEnumerable<RepositoryFileSpecification> fileSpecifications)
        {
            // Flattens each specification into its data path followed by its metadata path, in
            // input order, keeping duplicates and nulls. Callers rely on this order: index 0 and
            // index 1 are the first specification's data and metadata paths.
            return fileSpecifications.SelectMany(specification => new[]
            {
                specification.DataPath,
                specification.MetadataPath
            }).ToList();
        }

        /// <summary>
        /// The throw if null path detected.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories Files Specification.
        /// </param>
        private static void ThrowIfNullPathDetected(IEnumerable<RepositoryFileSpecification> filesSpecification)
        {
            var paths = ExtractDataAndMetadataPathsFrom(filesSpecification);
            // Null, empty and whitespace-only values are all caught, for data and metadata paths
            // alike. The message does not name the offending specification.
            var emptyPath = paths.Where(string.IsNullOrWhiteSpace);

            if (emptyPath.Any())
            {
                throw new RepositorySpecificationException(
                    SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.PathsCannotBeEmpty));
            }
        }

        /// <summary>
        /// The verify free space.
        /// </summary>
        /// <param name="volumes">
        /// The volumes.
        /// </param>
        /// <param name="allocatedByVolume">
        /// The allocated by volume.
        /// </param>
        private static void VerifyFreeSpace(IEnumerable<Volume> volumes, IDictionary<string, ulong> allocatedByVolume)
        {
            // For each mount point receiving an allocation, the matching volume is the one whose
            // first mount point equals the key, ignoring case. Free space is FormattedCapacity
            // minus UsedCapacity. Example: 500 GB formatted with 450 GB used leaves 50 GB, so an
            // 80 GB allocation records a shortfall of 30 GB for that mount point.
            var errorDrivers =
                allocatedByVolume.Keys.Select(volumeMountPoint => new { volumeMountPoint = volumeMountPoint, volume = volumes.FirstOrDefault(x => string.Compare(volumeMountPoint, x.MountPoints.First(), StringComparison.OrdinalIgnoreCase) == 0) })
                                 .Where(a => a.volume.FormattedCapacity - a.volume.UsedCapacity < allocatedByVolume[a.volumeMountPoint])
                                 .Select(
                                     a =>
                                     new KeyValuePair<string, ulong>(
                                         a.volumeMountPoint,
                                         allocatedByVolume[a.volumeMountPoint] - (a.volume.FormattedCapacity - a.volume.UsedCapacity))).ToList();

            // Every short volume is reported: one formatted line per mount point is concatenated
            // into a single message before throwing.
            if (errorDrivers.Count != 0)
            {
                var exceptionMessage = errorDrivers.Aggregate(
                    string.Empty,
                    (current, errDriver) =>
                    current
                    + SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.AdditionFreeSpaceIsRequiredOn,
                        errDriver.Key,
                        ByteCount.Format(errDriver.Value)));

                throw new RepositorySpecificationException(exceptionMessage);
            }
        }

        /// <summary>
        /// The throw if root path detected.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories files specification.
        /// </param>
        private void ThrowIfRootPathDetected(IEnumerable<RepositoryFileSpecification> filesSpecification)
        {
            var paths = ExtractDataAndMetadataPathsFrom(filesSpecification);
            // A path counts as a root when the facade returns a root equal to the whole path,
            // ignoring case. For example 'C:\' is rejected, while 'C:\Repo' passes.
            if (paths.Any(x => this._ioFacade.Path.GetPathRoot(x).ToUpperInvariant() == x.ToUpperInvariant()))
            {
                throw new RepositorySpecificationException(
                        SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.PathCannotBeRoot));
            }
        }

        /// <summary>
        /// The throw if path contains leading spaces.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories files specification.
        /// </param>
        private static void ThrowIfPathContainsLeadingSpaces(IEnumerable<RepositoryFileSpecification> filesSpecification)
        {
            // Splits on both separator characters and flags any segment whose first character is
            // whitespace. Empty segments, from doubled or trailing separators, are ignored.
            // Example: 'D:\ Repo\Data' is flagged because of the segment ' Repo'.
            Func<string, bool> leadingBlank =
                path =>
                path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                    .Any(folderName => !string.IsNullOrEmpty(folderName) && char.IsWhiteSpace(folderName, 0));
            var paths = ExtractDataAndMetadataPathsFrom(filesSpecification);
            var blankEnteredPaths = paths.Where(leadingBlank).ToList();
            if (blankEnteredPaths.Any())
            {
                // Repeated paths are listed once, each on its own '- ' line, inside the localized
                // message.
                var distinctPaths =
                    string.Join(
                        Environment.NewLine,
                        blankEnteredPaths.Distinct().Select(
                            path => SafeFormatter.Format(RepositoriesLocalization.Culture, "- {0}", path)));

                throw new RepositorySpecificationException(
                    SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.PathContainsLeadingSpaces, distinctPaths));
            }
        }

        /// <summary>
        /// The get metadata file size.
        /// </summary>
        /// <param name="repositoryFileSpecification">
        /// The repository file specification.
        /// </param>
        /// <returns>
        /// Get meta data file size
        /// </returns>
        private static ulong GetMetadataFileSize(RepositoryFileSpecification repositoryFileSpecification)
        {
            // Metadata space is RepositoryMetadataSizeRatio, 8 percent, of the data size,
            // truncated to whole bytes. A 100,000,000,000-byte repository needs 8,000,000,000
            // bytes, and a 1,000-byte size gives 80.
            return (ulong)(repositoryFileSpecification.Size * RepositoryMetadataSizeRatio);
        }

        /// <summary>
        /// The throw if volume is already protected by core.
        /// </summary>
        /// <param name="root">
        /// The root.
        /// </param>
        /// <param name="volumesWithMountPoints">
        /// The volumes with mount points.
        /// </param>
        /// <exception cref="RepositorySpecificationException">
        /// When volume is already protected by Core
        /// </exception>
        private void ThrowIfVolumeIsAlreadyProtectedByCore(string root, IEnumerable<Volume> volumesWithMountPoints)
        {
            // Single requires exactly one volume with this mount point. If none or several match,
            // it throws InvalidOperationException rather than the specification exception.
            var volume =
                volumesWithMountPoints.Single(
                    v => v.MountPoints.Any(mp => string.Compare(mp, root, StringComparison.OrdinalIgnoreCase) == 0));
            // Each protected agent's repository is looked up by id. An agent is skipped when its
            // repository is unknown here, is not a DVM repository, or does not protect this
            // volume; volumes are compared by GUID name, ignoring case.
            foreach (var agent in this._agentsProvider.ProtectedAgents.Values)
            {
                var repositoryId = agent.Configuration.OfProtection.Get().StorageConfiguration.RepositoryId;

                IRepository repository;
                this._repositoriesProvider.AllRepositories.TryGetValue(repositoryId, out repository);

                if (repository == null || !(repository is IDvmRepository) ||
                    !agent.Configuration.OfProtection.Get()
                          .SelectVolumeNames().Any(
                              volumeName =>
                              string.Equals(
                                  volumeName.GuidName, volume.Name.GuidName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _logger.Debug(
                    "Volume '{0}' cannot be used for repository specification because it is protected by agent '{1}' installed on this machine",
                    volume.Name,
                    agent.DisplayName);
                // The first agent found protecting this volume into a DVM repository on this core
                // stops validation with a message naming the volume.
                throw new RepositorySpecificationException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.CannotCreateFileSpecificationVolumeIsProtectedByThisCore,
                        volume.Name));
            }
        }

        /// <summary>
        /// The is network folder has enough free space.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="size">
        /// The size.
        /// </param>
        /// <param name="requiredSpace">
        /// The required space.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need this to check future folder free space")]
        private bool IsNetworkFolderHasEnoughFreeSpace(string path, ulong size, out ulong requiredSpace)
        {
            // requiredSpace is the shortfall, and it is zero when free space covers the size, so
            // the return value and the out value always agree. The subtraction is taken only when
            // free space is smaller, so it cannot underflow.
            var freeSpace = _freeSpaceRetriever.GetAvailableFreeSpaceOn(path);
            requiredSpace = freeSpace < size ? size - freeSpace : 0;
            return requiredSpace == 0;
        }

        /// <summary>
        /// The check repository file exists.
        /// </summary>
        /// <param name="fileSpecification">
        /// The file specification.
        /// </param>
        private void CheckRepositoryFileExists(RepositoryFileSpecification fileSpecification)
        {
            // The metadata folder is scanned only when its path differs from the data path, so a
            // shared folder is not scanned twice.
            this.VerifyDestinationFolderContent(fileSpecification.DataPath);
            if (fileSpecification.DataPath != fileSpecification.MetadataPath)
            {
                this.VerifyDestinationFolderContent(fileSpecification.MetadataPath);
            }
        }

        /// <summary>
        /// The verify destination folder content.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        private void VerifyDestinationFolderContent(string path)
        {
            // A folder that does not exist yet passes, because no files there can clash.
            if (this._ioFacade.Directory.Exists(path))
            {
                // Each file name is taken as the last segment after either separator character. It
                // is compared, ignoring case, with the data and metadata file names listed by
                // DvmRepositoryService, and any match throws.
                var filenames =
                    this._ioFacade.Directory.GetFiles(path).Select(x => x.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }).Last())
                                      .ToList();
                if (filenames.Any(
                    x =>
                    DvmRepositoryService.DataFiles.Any(y => x.ToUpperInvariant() == y.ToUpperInvariant())
                    || DvmRepositoryService.MetadataFiles.Any(y => x.ToUpperInvariant() == y.ToUpperInvariant())))
                {
                    throw new RepositorySpecificationException(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.RepositoryFilesAreAlreadyPresentAtSpecifiedLocation,
                            path));
                }
            }
        }

        /// <summary>
        /// The verify local paths used.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories files specification.
        /// </param>
        /// <exception cref="Replay.Core.Contracts.Repositories.Exceptions.RepositorySpecificationException">
        /// </exception>
        private void VerifyLocalPathsUsed(RepositoryFilesSpecification filesSpecification)
        {
            var repositoryFileSpecifications = filesSpecification.FileSpecifications;

            // The path-text checks run before anything touches the disk, and the WMI service must
            // be running before volumes and mount points are queried.
            ThrowIfNullPathDetected(repositoryFileSpecifications);
            ThrowIfRootPathDetected(repositoryFileSpecifications);
            ThrowIfPathContainsLeadingSpaces(repositoryFileSpecifications);
            ThrowIfPathContainsTrailingDot(repositoryFileSpecifications);
            VerifyWMIServiceIsRunning();

            // The volume list is read once and reused for reachability, mount point lookup,
            // protection checks and free space, so all of them work from the same snapshot.
            List<Volume> volumesWithMountPoints =
                this._mountPointSelectorService.GetVolumesWithMountPoints().ToList();
            this.VerifyLocalPathsAreReachable(repositoryFileSpecifications, volumesWithMountPoints);

            // Network specifications are rejected here, after the reachability check has already
            // run.
            if (repositoryFileSpecifications.Any(file => file.IsNetworkSpecification))
            {
                throw new RepositorySpecificationException(RepositoriesLocalization.OnlyLocalPathsAreAllowed);
            }

            // On a cluster node of the CSV2008R2 type, storage under the shared volumes root is
            // refused before any space is reserved.
            VerifyLocationIsClusterSharedVolume2008R2Folder(repositoryFileSpecifications);

            // Bytes to be allocated per mount point, summed over all specifications. Two
            // repositories on one volume are therefore checked against that volume's free space
            // together.
            var allocatedByVolume = new Dictionary<string, ulong>();
            foreach (var file in repositoryFileSpecifications)
            {
                // Mount points are upper-cased, so lookups for the same volume that return
                // different case fall into one dictionary entry.
                var repositoryMountPoint =
                    _mountPointSelectorService.GetMountPointForPath(
                        file.DataPath,
                        volumesWithMountPoints).ToUpperInvariant();
                ThrowIfVolumeIsAlreadyProtectedByCore(repositoryMountPoint, volumesWithMountPoints);

                var metaMountPoint =
                    _mountPointSelectorService.GetMountPointForPath(
                        file.MetadataPath,
                        volumesWithMountPoints).ToUpperInvariant();
                ThrowIfVolumeIsAlreadyProtectedByCore(metaMountPoint, volumesWithMountPoints);

                bool fileSizeSuitableForPath;
                // Any exception from the file-size check is reported as an unknown file system,
                // with the original exception kept as the inner exception.
                try
                {
                    fileSizeSuitableForPath = this._diskInformation.IsFileSizeSuitableForPath(file.Size, file.DataPath, null, null);
                }
                catch (Exception ex)
                {
                    var exceptionMessage =
                        SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.UnknownFileSystem);

                    throw new RepositorySpecificationException(exceptionMessage, ex);
                }

                if (!fileSizeSuitableForPath)
                {
                    // The message names the file system format that DriveInfo reads from the root
                    // of the data mount point.
                    var exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.FileSizeExceedsMaximumAllowedFileSizeForFileSystem,
                            file.DataPath,
                            ByteCount.Format(file.Size),
                            new DriveInfo(this._ioFacade.Directory.GetDirectoryRoot(repositoryMountPoint)).DriveFormat,
                            file.Size);

                    throw new RepositorySpecificationException(exceptionMessage);
                }

                // Write caching is checked for each specification before its size is added to the
                // totals.
                VerifyWriteCachingPolicy(file.DataPath, file.WriteCachingPolicy, file.Size);

                if (!allocatedByVolume.ContainsKey(repositoryMountPoint))
                {
                    allocatedByVolume.Add(repositoryMountPoint, 0);
                }

                if (!allocatedByVolume.ContainsKey(metaMountPoint))
                {
                    allocatedByVolume.Add(metaMountPoint, 0);
                }

                // Example: a 100 GB specification with data on D: and metadata on E: adds 100 GB
                // to D: and 8 GB to E:. With both on D:, only the 100 GB is added.
                allocatedByVolume[repositoryMountPoint] += file.Size;
                if (!string.Equals(repositoryMountPoint, metaMountPoint))
                {
                    allocatedByVolume[metaMountPoint] += GetMetadataFileSize(file);
                }
            }

            // Free space is checked once, after every specification has been added up.
            VerifyFreeSpace(volumesWithMountPoints, allocatedByVolume);
        }

        /// <summary>
        /// The throw if path contains trailing dot.
        /// </summary>
        /// <param name="specifications">
        /// The specifications.
        /// </param>
        /// <exception cref="RepositorySpecificationException">
        /// </exception>
        private static void ThrowIfPathContainsTrailingDot(IEnumerable<RepositoryFileSpecification> specifications)
        {
            // A segment fails when it ends with a dot but is not '.' or '..'. Example:
            // 'D:\Repo.\Data' is flagged, while 'D:\Repo\..\Data' is not.
            Func<string, bool> trailingDot =
                path =>
                path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                    .Any(
                        folderName =>
                        !string.IsNullOrEmpty(folderName) &&
                        !folderName.Equals(".", StringComparison.OrdinalIgnoreCase) &&
                        !folderName.Equals("..", StringComparison.OrdinalIgnoreCase) &&
                        folderName.EndsWith(".", StringComparison.OrdinalIgnoreCase));

            var paths = ExtractDataAndMetadataPathsFrom(specifications);
            var trailingDotEnteredPaths = paths.Where(trailingDot).ToList();

            // Returns without error when no path is flagged.
            if (!trailingDotEnteredPaths.Any())
            {
                return;
            }

            var distinctPaths =
                string.Join(
                    Environment.NewLine,
                    trailingDotEnteredPaths.Distinct()
                                           .Select(
                                               path => SafeFormatter.Format(RepositoriesLocalization.Culture, "- {0}", path)));

            throw new RepositorySpecificationException(
                SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.PathContainsTrailingDot, distinctPaths));
        }

        /// <summary>
        /// The verify network path used.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories files specification.
        /// </param>
        private void VerifyNetworkPathUsed(RepositoryFilesSpecification filesSpecification)
        {
            var repositoryFileSpecifications = filesSpecification.FileSpecifications;
            // The path-text checks come first. Unlike on the local branch, root paths are not
            // rejected here.
            ThrowIfNullPathDetected(repositoryFileSpecifications);
            ThrowIfPathContainsLeadingSpaces(repositoryFileSpecifications);
            ThrowIfPathContainsTrailingDot(repositoryFileSpecifications);

            // Only network specifications are checked for credentials and space below. A set that
            // mixes local and UNC paths is already rejected inside ValidatePaths by the host
            // consistency check.
            var networkSpecifications =
                repositoryFileSpecifications.Where(specification => specification.IsNetworkSpecification).ToArray();

            // The set is rejected when no specification is a network one.
            if (!networkSpecifications.Any())
            {
                throw new RepositorySpecificationException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.RepositorySpecificationIsNotNetworkFolder));
            }

            // ValidatePaths also runs the host consistency check, so every UNC path must be on one
            // host before any credentials are tried.
            ValidatePaths(filesSpecification);

            foreach (var file in networkSpecifications)
            {
                // Credentials are proven against the metadata path. The data path is then used for
                // the free-space, file-size and write-caching checks.
                this.VerifyNetworkCredentials(file.MetadataPath, file.NetworkUserName, file.NetworkPassword);

                // validate a folder on the network share
                ulong requiredSpace;
                // Any shortfall between the share's free space and the requested size stops
                // validation with a message giving the missing amount and the data path.
                if (!this.IsNetworkFolderHasEnoughFreeSpace(file.DataPath, file.Size, out requiredSpace))
                {
                    throw new RepositorySpecificationException(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.AdditionFreeSpaceIsRequired,
                            ByteCount.Format(requiredSpace),
                            file.DataPath));
                }

                if (!this._diskInformation.IsFileSizeSuitableForPath(
                       file.Size,
                       file.DataPath,
                       file.NetworkUserName,
                       file.NetworkPassword))
                {
                    // When the size check fails, an empty file-system name produces the message
                    // that the file system cannot be recognized. Otherwise the size-limit message
                    // names the file system.
                    var fileSystemName = _diskInformation.GetFileSystemName(file.DataPath);

                    string exceptionMessage;

                    if (string.IsNullOrEmpty(fileSystemName))
                    {
                        exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.FileSystemCannotBeRecognizedForPath,
                            file.DataPath);
                    }
                    else
                    {
                        exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.FileSizeExceedsMaximumAllowedFileSizeForFileSystem,
                            file.DataPath,
                            ByteCount.Format(file.Size),
                            fileSystemName,
                            file.Size);
                    }

                    throw new RepositorySpecificationException(exceptionMessage);
                }

                VerifyWriteCachingPolicy(file.DataPath, file.WriteCachingPolicy, file.Size);
            }
        }

        /// <summary>
        /// The verify repository size.
        /// </summary>
        /// <param name="specifications">
        /// The specifications.
        /// </param>
        /// <exception cref="RepositorySpecificationException">
        /// If the size is invalid.
        /// </exception>
        private static void VerifyRepositorySize(IEnumerable<RepositoryFileSpecification> specifications)
        {
            // The minimum is 256 × 1000 × 1024 = 262,144,000 bytes. A 200,000,000-byte
            // specification is listed by its data path, and all undersized paths are joined with
            // ', ' into one message.
            var invalidSpecifications =
                specifications.Where(x => x.Size < MinRepositorySize).Select(x => x.DataPath).ToArray();

            if (invalidSpecifications.Any())
            {
                var invalidPathsInOneString = string.Join(", ", invalidSpecifications);
                throw new RepositorySpecificationException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.RepositorySpecificationsContainInvalidSize,
                        invalidPathsInOneString,
                        ByteCount.Format(MinRepositorySize)));
            }
        }

        /// <summary>
        /// The validate paths.
        /// </summary>
        /// <param name="filesSpecification">
        /// The repositories files specification.
        /// </param>
        /// <exception cref="Replay.Core.Contracts.Repositories.Exceptions.RepositorySpecificationException">
        /// In case path is not valid.
        /// </exception>
        private void ValidatePaths(RepositoryFilesSpecification filesSpecification)
        {
            // Every data and metadata path is validated in turn. Failures are gathered and
            // reported together at the end.
            var paths = ExtractDataAndMetadataPathsFrom(filesSpecification.FileSpecifications);
            var badPaths = new List<string>();

            foreach (var path in paths)
            {
                try
                {
                    // VerifyHostConsistency runs for the whole specification set on every
                    // iteration. Its RepositorySpecificationException is not caught here and ends
                    // the method immediately.
                    this.VerifyHostConsistency(filesSpecification.FileSpecifications);
                    // Relative paths get a message asking for an absolute path and are skipped.
                    if (!this._ioFacade.Path.IsPathRooted(path))
                    {
                        badPaths.Add(
                            SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.AbsolutePathIsExpected, path));
                        continue;
                    }

                    // GetFullPath is called only for the log line. Its exceptions for security,
                    // unsupported formats, overlong paths or invalid arguments are what the
                    // handlers below turn into per-path messages.
                    _logger.Info("Directory path validated: {0}", this._ioFacade.Path.GetFullPath(path));
                }
                catch (SecurityException e)
                {
                    badPaths.Add(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture, RepositoriesLocalization.FailedToAddDirectoryPath, path, e.Message));
                }
                catch (UriFormatException)
                {
                    badPaths.Add(
                        SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.UnknownFormatOfThePath, path));
                }
                catch (PathTooLongException)
                {
                    badPaths.Add(
                        SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.PathIsTooLong, path));
                }
                catch (NotSupportedException e)
                {
                    badPaths.Add(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture, RepositoriesLocalization.FailedToAddDirectoryPath, path, e.Message));
                }
                catch (ArgumentException e)
                {
                    badPaths.Add(
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture, RepositoriesLocalization.FailedToAddDirectoryPath, path, e.Message));
                }
            }

            // Here the count equals the number of messages, one per failing path.
            if (badPaths.Count != 0)
            {
                var exceptionMessage = GetErrorMessageForNumberOfInvalidPaths(badPaths.Count, badPaths);
                throw new RepositorySpecificationException(exceptionMessage);
            }
        }

        /// <summary>
        /// The verify network host consistency internal. Must check that all repository paths are on the same network folder on the same host
        /// </summary>
        /// <param name="paths">The paths.</param>
        /// <param name="repositoryUri">Network path</param>
        /// <param name="repositoryName">Repository name</param>
        private static void VerifyNetworkHostConsistencyInternal(IEnumerable<string> paths, Uri repositoryUri = null, string repositoryName = null)
        {
            // localPath ends up holding the last non-UNC path seen. uri holds the reference
            // network URI, which is either the one passed in or the last UNC path that matched the
            // host.
            var localPath = string.Empty;
            var uri = repositoryUri;
            var badPaths = new HashSet<string>();

            // Messages already collected are not added again, so a host conflict repeated across
            // paths appears once.
            Action<string> addBadPath =
                path =>
                {
                    if (!badPaths.Contains(path))
                    {
                        badPaths.Add(path);
                    }
                };
            // With a repository URI, the host is fixed in advance. Otherwise the first UNC path
            // sets it.
            var host = repositoryUri != null ? repositoryUri.Host : null;
            foreach (var path in paths)
            {
                Uri current;
                try
                {
                    // A path that is not an absolute URI, such as a relative folder name, is
                    // recorded as having an unknown format, and checking moves on.
                    current = new Uri(path);
                }
                catch (UriFormatException)
                {
                    badPaths.Add(
                        SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.UnknownFormatOfThePath, path));
                    continue;
                }

                // Local drive paths parse as file URIs whose IsUnc is false. They are only
                // remembered for the mixed-path check at the end.
                if (!current.IsUnc)
                {
                    localPath = path;
                }
                else
                {
                    if (repositoryUri != null)
                    {
                        // For an existing repository, every UNC path must be on that repository's
                        // host. Mismatches are collected and checking continues.
                        if (current.Host != host)
                        {
                            var exceptionMessage =
                                SafeFormatter.Format(
                                    RepositoriesLocalization.Culture,
                                    RepositoriesLocalization.NetworkRepositoryIsAlreadyLocatedOnDifferentHost,
                                    path,
                                    repositoryName,
                                    host,
                                    RepositoriesLocalization.AllNetworkRepositoryStorageLocationsMustBeOnTheSameHost);

                            addBadPath(exceptionMessage);
                        }
                    }
                    else
                    {
                        // Example: for '\\hostA\s\data' then '\\hostB\s\meta', the first path sets
                        // host to hostA and the second records a different-hosts error. uri stays
                        // the hostA path.
                        if (host == null)
                        {
                            host = current.Host;
                        }
                        else if (host != current.Host)
                        {
                            var exceptionMessage =
                                SafeFormatter.Format(
                                    RepositoriesLocalization.Culture,
                                    RepositoriesLocalization.SpecifiedStorageLocationsHaveDifferentHosts,
                                    host,
                                    current.Host,
                                    RepositoriesLocalization.AllNetworkRepositoryStorageLocationsMustBeOnTheSameHost);

                            addBadPath(exceptionMessage);

                            // Not necessary to continue since a specification with different hosts is an error.
                            continue;
                        }

                        uri = current;
                    }
                }
            }

            // Any network reference combined with any local path is an error. Examples are an
            // existing network repository plus a new 'D:\Repo', or a new set that mixes 'D:\Repo'
            // with a share.
            if (uri != null && !string.IsNullOrEmpty(localPath))
            {
                badPaths.Add(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.NetworkAndLocalPathMismatchIsNotAllowed,
                        localPath,
                        uri.OriginalString));
            }

            // Every problem, including unparsable paths, is reported in one message headed by the
            // count.
            if (badPaths.Count != 0)
            {
                string exceptionMessage = GetErrorMessageForNumberOfInvalidPaths(badPaths.Count, badPaths);
                throw new RepositorySpecificationException(exceptionMessage);
            }
        }

        /// <summary>
        /// The validate write permissions for network share.
        /// </summary>
        /// <param name="fileSpecifications">
        /// The file specifications.
        /// </param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification =
                "Write permissions detection can throw, this is expected. Have to swallow all its exceptions.")]
        private void ValidateWritePermissionsForNetworkShare(IEnumerable<RepositoryFileSpecification> fileSpecifications)
        {
            // Only network specifications are probed, one at a time, and the first one without
            // write access throws.
            foreach (var netSpec in fileSpecifications.Where(x => x.IsNetworkSpecification))
            {
                // Starts as true, so an exception from the probe leaves it true. A probe that
                // cannot decide is logged and passes, unlike in VerifyNetworkShareIsReachable,
                // where an exception counts as no access.
                var hasWritePermissions = true;

                try
                {
                    hasWritePermissions = this._networkShareMapper.HasWritePermissions(
                        netSpec.DataPath, netSpec.NetworkUserName, netSpec.NetworkPassword);
                }
                catch (Exception ex)
                {
                    _logger.DebugException(ex, "Failed to determine if user has write permissions or not. This is expected situation.");
                }

                if (!hasWritePermissions)
                {
                    string exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.UserDoesNotHaveWritePermissions,
                            netSpec.NetworkUserName,
                            netSpec.DataPath);
                    throw new RepositorySpecificationException(exceptionMessage);
                }
            }
        }

        /// <summary>
        /// The validates sector size.
        /// </summary>
        /// <param name="fileSpecifications">
        /// The file specifications.
        /// </param>
        private static void ValidateSectorSize(IEnumerable<RepositoryFileSpecification> fileSpecifications)
        {
            // Only unbuffered specifications are checked, because for them the file system's
            // required access size must divide the configured sector size.
            foreach (var dedupeDiskSpec in fileSpecifications.Where(s => s.WriteCachingPolicy == WriteCachingPolicy.Unbuffered))
            {
                var path = dedupeDiskSpec.DataPath;

                // When the data folder does not exist yet, the loop walks up to the nearest
                // existing ancestor so the file system can be queried. Example: for 'D:\A\B\C'
                // where only 'D:\A' exists, path becomes 'D:\A'. If no ancestor exists, the walk
                // ends at the path's root.
                if (!Directory.Exists(path))
                {
                    DirectoryInfo parent = Directory.GetParent(path);
                    while (parent != null && !parent.Exists)
                    {
                        path = parent.FullName;
                        parent = Directory.GetParent(path);
                    }

                    if (parent != null)
                    {
                        path = parent.FullName;
                    }
                }

                // A result of zero means the requirement could not be determined, and that is
                // reported as an error for the probed path.
                uint requiredSectorSize = DedupeFileSystem.DetermineUnbufferedAccessSize(path);

                if (requiredSectorSize == 0)
                {
                    string exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.UnableToDetermineFileAccessRequirement,
                            path);

                    throw new RepositorySpecificationException(exceptionMessage);
                }

                // Example: with a required size of 4096, a BytesPerSector of 4096 or 8192 passes.
                // 512 fails as too small, and 6144 fails because 6144 % 4096 is 2048.
                if (requiredSectorSize > dedupeDiskSpec.BytesPerSector
                 || dedupeDiskSpec.BytesPerSector % requiredSectorSize != 0)
                {
                    string exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.SpecifiedSectorSizeDoesNotMeetFilesystemRequirement,
                            dedupeDiskSpec.DataPath,
                            requiredSectorSize);

                    throw new RepositorySpecificationException(exceptionMessage);
                }
            }
        }

        /// <summary>
        /// The verify repository files.
        /// </summary>
        /// <param name="fileSpecifications">
        /// The file specification.
        /// </param>
        /// <exception cref="RepositorySpecificationException">
        /// If the filesSpecification.FileSpecifications data is incorrect.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when path duplicates are found.
        /// </exception>
        private void VerifyRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // Size, empty paths, root paths (for local specifications only) and leading spaces are
            // checked before duplicates, so the trimming below never meets a null path.
            VerifyRepositorySize(fileSpecifications);

            ThrowIfNullPathDetected(fileSpecifications);
            ThrowIfRootPathDetected(fileSpecifications.Where(x => !x.IsNetworkSpecification));

            // Considered safe to trim the backslash since a root path has already been checked (and would have thrown an error above).
            ThrowIfPathContainsLeadingSpaces(fileSpecifications);

            var duplicates = new List<string>();

            // Duplicates within the new set are found after trailing backslashes are removed, so
            // 'D:\Repo' and 'D:\Repo\' count as the same data path.
            duplicates.AddRange(
                fileSpecifications.Select(x => x.DataPath.TrimEnd(@"\".ToCharArray())).Duplicates().ToList());

            duplicates.AddRange(
                fileSpecifications.Select(x => x.MetadataPath.TrimEnd(@"\".ToCharArray())).Duplicates().ToList());

            // Paths already used by existing DVM repositories, collected separately for data and
            // for metadata.
            var dataPaths =
                this._repositoriesProvider.DvmRepositories.Values.SelectMany(
                    repo => repo.Configuration.FileConfigurations.Select(fileConfig => fileConfig.Specification.DataPath))
                    .ToArray();

            var metadataPaths =
                this._repositoriesProvider.DvmRepositories.Values.SelectMany(
                    repo => repo.Configuration.FileConfigurations.Select(fileConfig => fileConfig.Specification.MetadataPath))
                    .ToArray();
            
            // Clashes with existing repositories use exact, case-sensitive string comparison
            // without trimming. Data paths are compared only with data paths, and metadata paths
            // only with metadata paths.
            duplicates.AddRange(fileSpecifications.Select(x => x.DataPath).Intersect(dataPaths));
            duplicates.AddRange(fileSpecifications.Select(x => x.MetadataPath).Intersect(metadataPaths));

            if (duplicates.Count != 0)
            {
                // Aggregate joins every collected duplicate with ', ', so a path found both inside
                // the set and in an existing repository is listed twice.
                var duplicatesSummary = duplicates.Aggregate((workingSentence, next) => workingSentence + ", " + next);

                // Duplicate errors throw ArgumentException with the parameter name
                // fileSpecifications, not RepositorySpecificationException.
                throw new ArgumentException(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture, RepositoriesLocalization.DuplicatePathsFound, duplicatesSummary),
                    "fileSpecifications");
            }

            // As the last step, each target folder is checked for repository files that are
            // already present.
            fileSpecifications.ForEach(this.CheckRepositoryFileExists);
        }

        /// <summary>
        /// Checks if specified local path are reachable and can be used to verify.
        /// </summary>
        /// <param name="localPathSpecifications">Local file specifications</param>
        /// <param name="volumesWithMountPoints">Volumes information</param>
        private void VerifyLocalPathsAreReachable(
            IEnumerable<RepositoryFileSpecification> localPathSpecifications,
            IEnumerable<Volume> volumesWithMountPoints = null)
        {
            var paths = ExtractDataAndMetadataPathsFrom(localPathSpecifications);
            // A path is unreachable when the mount point service returns null or an empty string
            // for it. All such paths are listed together, separated by ', '.
            var unreachablePaths = paths.Where(path => string.IsNullOrEmpty(this._mountPointSelectorService.GetMountPointForPath(path, volumesWithMountPoints))).ToList();

            if (unreachablePaths.Any())
            {
                throw new RepositorySpecificationException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.SpecifiedLocalPathsAreUnreachable, string.Join(", ", unreachablePaths)));
            }
        }

        /// <summary>
        /// The get directories with invalid paths.
        /// </summary>
        /// <param name="directories">
        /// The directories.
        /// </param>
        /// <param name="errorDesciptions">
        /// The error desciptions.
        /// </param>
        /// <returns>
        /// Collection of in valid local or network directories for a repository(s).
        /// </returns>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Need to keep it visible for easy trakcing")]
        private static IEnumerable<RepositoryDirectory> GetDirectoriesWithDifferentPathTypes(
            IEnumerable<RepositoryDirectory> directories,
            ICollection<string> errorDesciptions = null)
        {
            // Directories are paired by FileConfigurationId, and groups of any size other than two
            // are ignored. A lone directory, or three sharing an id, never counts as invalid here.
            foreach (var directoryPair in
                directories.GroupBy(x => x.FileConfigurationId)
                           .Where(x => x.Count() == 2)
                           .Select(x => x.ToArray()))
            {
                bool invaliDirectoryPair = false;
                // XOR is true when exactly one member of the pair is a UNC path, meaning network
                // and local locations are mixed.
                if (directoryPair[0].IsUncPath ^ directoryPair[1].IsUncPath)
                {
                    invaliDirectoryPair = true;
                    if (errorDesciptions != null)
                    {
                        // The description names the network path first and the local path second.
                        var networkDirectory = directoryPair[0].IsUncPath
                                                   ? directoryPair[0]
                                                   : directoryPair[1];
                        var localDirectory = directoryPair[0] != networkDirectory
                                                 ? directoryPair[0]
                                                 : directoryPair[1];

                        errorDesciptions.Add(
                            SafeFormatter.Format(
                                RepositoriesLocalization.Culture,
                                RepositoriesLocalization.NetworkAndLocalPathMismatchIsNotAllowed,
                                networkDirectory.Path,
                                localDirectory.Path));
                    }
                }
                else if (directoryPair[0].IsUncPath && directoryPair[0].Path != directoryPair[1].Path)
                {
                    // Both members are UNC paths here. Network data and metadata must use one
                    // identical path, compared case-sensitively. Two local paths are never
                    // flagged.
                    invaliDirectoryPair = true;
                    if (errorDesciptions != null)
                    {
                        // Whichever member has PathType Data is named first in the message.
                        var dataDirectory = directoryPair[0].PathType == RepositoryDirectoryType.Data
                                                ? directoryPair[0]
                                                : directoryPair[1];
                        var metadataDirectory = directoryPair[0] != dataDirectory
                                                    ? directoryPair[0]
                                                    : directoryPair[1];

                        errorDesciptions.Add(
                            SafeFormatter.Format(
                                RepositoriesLocalization.Culture,
                                RepositoriesLocalization.NetworkStorageLocationPathsShouldBeTheSame,
                                dataDirectory.Path,
                                metadataDirectory.Path));
                    }
                }

                // Both members of a bad pair are yielded, so callers count two invalid paths for
                // each pair.
                if (invaliDirectoryPair)
                {
                    yield return directoryPair[0];
                    yield return directoryPair[1];
                }
            }
        }

        /// <summary>
        /// Verifies the write caching policy by specified repository parameters
        /// </summary>
        /// <param name="path">Repository path</param>
        /// <param name="policy">Repository write caching policy</param>
        /// <param name="repositorySize">Repository size</param>
        private void VerifyWriteCachingPolicy(string path, WriteCachingPolicy policy, ulong repositorySize)
        {
            // Only policies other than unbuffered, above the size threshold, are examined. Smaller
            // repositories and unbuffered ones return immediately. The operating system is read
            // from the core summary metadata, not from the local machine.
            if (policy != WriteCachingPolicy.Unbuffered && repositorySize > 17592186040320UL)
            {
                // Over 16Tb only for disabled write caching.
                OperatingSystemFamily os =
                    OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(_metadataCacheService.GetCoreSummaryMetadata().OSVersion);

                if (os.IsWindows8OrNewer())
                {
                    // On windows 8 and newer this is default behavior and it will be handled correctly.
                    return;
                }

                // Below Windows 8, only NTFS leads to an error. Any other file-system type returns
                // without one.
                FileSystemType fs = this._diskInformation.GetFileSystemType(path);

                if (fs == FileSystemType.Ntfs)
                {
                    // Only error in case of NTFS. ReFS is supported on all OSes for any write caching policy
                    string exceptionMessage =
                        SafeFormatter.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.WrongWriteCachingPolicy,
                            ByteCount.Format(repositorySize),
                            policy.ToLocalizedString(),
                            OperatingSystemFamilyConverter.ToOperatingSystemFamilyName(os, null),
                            WriteCachingPolicy.Unbuffered.ToLocalizedString(),
                            ByteCount.Format(17592186040320L));

                    throw new InvalidOperationException(exceptionMessage);
                }
            }
        }

        /// <summary>
        /// Combines the error descriptions of the invalid paths into one error message.
        /// </summary>
        /// <param name="invalidPathsCount">invalid paths count</param>
        /// <param name="errorDescriptions">error descriptions for each in valid repository directory</param>
        /// <returns>The combined error message</returns>
        private static string GetErrorMessageForNumberOfInvalidPaths(int invalidPathsCount, IEnumerable<string> errorDescriptions)
        {
            // Produces a header line with the count, then one line per description using
            // DashFormatErrorDescription. Every line, including the last, ends with a newline.
            var exceptionMessage = new StringBuilder();
            exceptionMessage.AppendLine(
                SafeFormatter.Format(
                    RepositoriesLocalization.Culture, RepositoriesLocalization.NumberOfIinvalidPathsFound, invalidPathsCount));

            foreach (var errorDescription in errorDescriptions)
            {
                exceptionMessage.AppendLine(
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture, DashFormatErrorDescription, errorDescription));
            }

            return exceptionMessage.ToString();
        }

        /// <summary>
        /// Converts a string to Repositories file extension
        /// </summary>
        /// <typeparam name="T">The destination enum</typeparam>
        /// <param name="extension">The extension</param>
        /// <returns>True if successfull</returns>
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate",
            Justification = "There is code with out of the box T but not with the typeless signature")]
        private static bool TryParseRepositoryFileExtension<T>(string extension) where T : struct
        {
            // Parsing ignores case, so an extension in any letter case matches the enum member of
            // that name. Used as the predicate passed to Count in
            // IsRepositoryPathValidAndPermitted.
            T result;
            return Enum.TryParse(extension, true, out result);
        }

        /// <summary>
        /// Verifies if WMI service is running. Throws exception if it is not.
        /// </summary>
        private static void VerifyWMIServiceIsRunning()
        {
            // Only the Running status passes. Stopped, paused and pending states all throw the
            // WMI-stopped message.
            using (var serviceController = new ServiceController("Winmgmt"))
            {
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    return;
                }

                var exceptionMessage =
                    SafeFormatter.Format(
                        RepositoriesLocalization.Culture,
                        RepositoriesLocalization.CannotAddRepositoryStorageWMIIsStopped);
                throw new RepositorySpecificationException(exceptionMessage);
            }
        }

        /// <summary>
        /// Checks if location is 2008R2 Cluster Shared Folder
        /// </summary>
        /// <param name="filesSpecification">Repository files specification.</param>
        private static void VerifyLocationIsClusterSharedVolume2008R2Folder(IEnumerable<RepositoryFileSpecification> filesSpecification)
        {
            // The factory is built before the checks but is used only when the Cluster service is
            // both installed and running.
            var windowsFailoverClusterHelperFactory = new WindowsFailoverClusterHelperFactory(new ClusterDiskHelper(new Replay.Common.Implementation.Win32Api.Win32()));

            // Cluster information is available only on cluster hosts when the Cluster service is running
            if (WmiWindowsFailoverClusterHelper.IsClusterServiceInstalled())
            {
                if (WmiWindowsFailoverClusterHelper.IsClusterServiceRunning())
                {
                    IWindowsFailoverClusterHelper clusterHelper = windowsFailoverClusterHelperFactory.Create();
                    ClusterSummaryInfo clusterSummaryInfo = clusterHelper.GetSummaryInfo();
                    // The Cluster key under HKEY_LOCAL_MACHINE must exist. Without it, no check is
                    // made.
                    var regKeyLocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Cluster");
                    if (regKeyLocalMachine != null)
                    {
                        if (clusterSummaryInfo.ClusterType == ClusterType.CSV2008R2)
                        {
                            // retrieve this registry key only for 2K8R2 CSV
                            var sharedVolumesRootBase = regKeyLocalMachine.GetValue("SharedVolumesRootBase");
                            if (sharedVolumesRootBase != null)
                            {
                                // Only the first specification's data and metadata paths, at
                                // indexes 0 and 1 of the flattened list, are compared with the CSV
                                // root base, using a case-sensitive prefix match.
                                var paths = ExtractDataAndMetadataPathsFrom(filesSpecification);
                                var sharedVolumesRootBasePath = sharedVolumesRootBase.ToString();
                                var dataPath = paths[0];
                                var metadataPath = paths[1];
                                if (dataPath.StartsWith(sharedVolumesRootBasePath, StringComparison.Ordinal) ||
                                    metadataPath.StartsWith(sharedVolumesRootBasePath, StringComparison.Ordinal))
                                {
                                    throw new RepositorySpecificationException(
                                        SafeFormatter.Format(
                                            RepositoriesLocalization.Culture,
                                            RepositoriesLocalization.CSV2008R2foldersAreNotSupported));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
