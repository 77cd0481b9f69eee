/*
 * Gathers the configuration of every loaded DVM repository that is not in error and serializes
 * them together with DataContractSerializer. That one XML buffer is then written into each data
 * directory of each included repository, and every copy is named after that directory's repository
 * id. Reading works on a single directory: it maps a UNC path to a local drive when needed,
 * deserializes the file and keeps the result only if it lists that directory's own repository.
 * RepositoryDirectoryInfo carries the path, UNC flag and credentials between these steps, and
 * RepositoryConfigurationWritten reports which repositories are not in error after every write
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories
{
    public class DvmRepositoryConfigurationReaderWriter : IDvmRepositoryConfigurationReaderWriter
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The repository Guid fills the placeholder in its default hyphenated form, e.g.
        /// "repositories_0f8fad5b-d9cb-469f-a165-70867728950e.xml", which the wildcard pattern
        /// below also matches.
        /// </summary>
        public const string RepositoryConfigurationFileNameFormat = "repositories_{0}.xml";
        public const string RepositoryConfigurationFileNamePattern = "repositories_*.xml";
        public const string RepositoryConfigurationFileNameBegin = "repositories_";

        private readonly IRepositoriesProvider _repositoriesProvider;

        public DvmRepositoryConfigurationReaderWriter(IRepositoriesProvider repositoriesProvider)
        {
            _repositoriesProvider = repositoriesProvider;
        }

        /// <summary>
        /// Raised from the finally block of WriteRepositoriesConfiguration, so subscribers hear of
        /// every write attempt, including ones that end in an exception.
        /// </summary>
        public event EventHandler<RepositoryEventArgs> RepositoryConfigurationWritten;

        public string GetRepositoryConfigurationFileName(Guid repositoryId)
        {
            return string.Format(CultureInfo.CurrentCulture, RepositoryConfigurationFileNameFormat, repositoryId);
        }

        /// <summary>
        /// A write failure is reported before skipped repositories. If both happen, only the
        /// write-error exception is thrown, and in either case the files that could be written stay
        /// on disk.
        /// </summary>
        public void WriteRepositoriesConfiguration()
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(ICollection<RepositoryConfigurationInternal>));
                var repositoryConfigurationList = new List<RepositoryConfigurationInternal>();
                var repoDirectoriesPaths = new List<RepositoryDirectoryInfo>();
                // Records that at least one repository was left out, so the others are still
                // written and the omission is reported afterwards.
                bool hasErrorRepo = false;
                byte[] buffer;
                using (var memoryStream = new MemoryStream())
                {
                    // Repositories that are null or have no configuration are skipped without
                    // being logged or flagged.
                    foreach (var dvmRepository in _repositoriesProvider.DvmRepositories.Values)
                    {
                        if (dvmRepository != null)
                        {
                            if (dvmRepository.Status == RepositoryStatus.Error)
                            {
                                _logger.Warn("Skipping save configuration for repository with error status: {0} ({1})", dvmRepository.Name,
                                    dvmRepository.Id);
                                hasErrorRepo = true;
                                continue;
                            }
                            var configuration = dvmRepository.Configuration;
                            if (configuration != null)
                            {
                                {
                                    var configurationForSerialization = new RepositoryConfigurationInternal(configuration);
                                    repositoryConfigurationList.Add(configurationForSerialization);
                                    // Every data path of this repository receives the combined
                                    // buffer, so each file holds the configurations of all
                                    // included repositories, not only its own.
                                    repoDirectoriesPaths.AddRange(dvmRepository.GetRepositoryDataPaths());
                                }
                            }
                        }
                    }
                    // Serialization happens once, after the loop. If every repository is skipped,
                    // both the list and the path set are empty, so no file is touched.
                    serializer.WriteObject(memoryStream, repositoryConfigurationList);
                    buffer = memoryStream.ToArray();

                }
                var writeConfigurationsToFiles = WriteConfigurationsToFiles(buffer, repoDirectoriesPaths);
                if (!writeConfigurationsToFiles)
                {
                    throw new RepositoryUnavailableException(SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.WriteRepositoryConfigurationError));
                }
                if (hasErrorRepo)
                {
                    throw new RepositoryUnavailableException(SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.WriteRepositoryConfigurationSkipped));
                }
            }
            finally
            {
                // Copying the delegate to a local before the null check prevents a null invocation
                // if the last subscriber is removed on another thread. The reported ids come from
                // AllRepositories, filtered by status at this moment.
                var eventHandler = RepositoryConfigurationWritten;
                eventHandler?.Invoke(this, new RepositoryEventArgs(
                    _repositoriesProvider.AllRepositories.Values.Where(x => x.Status != RepositoryStatus.Error).Select(x => x.Id)));
            }
        }

        /// <summary>
        /// Returns null when the file cannot be opened or parsed, or when it does not list the
        /// requested repository. IO and access errors are logged separately from other failures,
        /// and all of them are swallowed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It`s ok to suppress all Exceptions during deserialization.")]
        public ICollection<RepositoryConfigurationInternal> ReadRepositoriesConfiguration(RepositoryDirectory repositoryPathInfo)
        {
            var serializer = new DataContractSerializer(typeof(ICollection<RepositoryConfigurationInternal>));
            ICollection<RepositoryConfigurationInternal> result = null;
            var repositoryDirectoryInfo = new RepositoryDirectoryInfo(repositoryPathInfo);

            NetworkShareMapper networkShareMapper = null;
            string mappedDrivePath = null;
            string filePath;

            try
            {
                // For UNC directories the share is mapped to a local drive with the stored
                // credentials, and the file is looked up under that drive; otherwise the directory
                // path is used directly.
                if (repositoryDirectoryInfo.IsNetworkPath)
                {
                    var networkDriveHelper = new NetworkDriveHelper();
                    networkShareMapper = new NetworkShareMapper(networkDriveHelper);
                    mappedDrivePath = networkShareMapper.MapNetworkPathToLocalDrive(repositoryDirectoryInfo.Path,
                        repositoryDirectoryInfo.NetworkUserName, repositoryDirectoryInfo.NetworkPassword);
                    filePath = Path.Combine(mappedDrivePath, GetRepositoryXmlFile(repositoryDirectoryInfo.RepositoryId));
                }
                else
                {
                    filePath = GetRepositoryXmlFilePath(repositoryDirectoryInfo);
                }

                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    result = (ICollection<RepositoryConfigurationInternal>)serializer.ReadObject(fileStream);

                    // The same combined file is written into every repository's directories, so a
                    // file that does not mention this directory's repository id is treated as
                    // foreign and discarded.
                    if (!result.Any(x => x.RepositoryId.Equals(repositoryDirectoryInfo.RepositoryId)))
                    {
                        result = null;
                    }
                }
            }
            catch (IOException ioe)
            {
                _logger.ErrorException(ioe, "Unable to read repository configuration file");
            }
            catch (UnauthorizedAccessException uae)
            {
                _logger.ErrorException(uae, "Unable to read repository configuration file");
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Unable to read repository configuration file");
                result = null;
            }
            // The mapped drive is released after the try/catch, and only when mapping returned a
            // non-blank drive path.
            if (repositoryDirectoryInfo.IsNetworkPath && networkShareMapper != null && !string.IsNullOrWhiteSpace(mappedDrivePath))
            {
                networkShareMapper.UnmapNetworkPath(mappedDrivePath);
            }

            return result;
        }

        private string GetRepositoryXmlFile(Guid repositoryId)
        {
            return GetRepositoryConfigurationFileName(repositoryId);
        }

        private string GetRepositoryXmlFilePath(RepositoryDirectoryInfo info)
        {
            return Path.Combine(info.Path, GetRepositoryXmlFile(info.RepositoryId));
        }

        /// <summary>
        /// Keeps going after a failed directory so that every reachable copy is refreshed, and
        /// returns false if any write failed. Only IO and access exceptions are caught here; others
        /// reach the caller.
        /// </summary>
        private bool WriteConfigurationsToFiles(byte[] buffer, IEnumerable<RepositoryDirectoryInfo> repoDirectoriesPaths)
        {
            var result = true;
            foreach (var directoryInfo in repoDirectoriesPaths)
            {
                var tempFilePath = GetRepositoryXmlFilePath(directoryInfo);
                try
                {
                    // File.Create truncates an existing file, so the old content is replaced by
                    // the new buffer.
                    using (var fileStream = File.Create(tempFilePath))
                    {
                        fileStream.Write(buffer, 0, buffer.Length);
                        fileStream.Flush();
                    }
                }
                catch (IOException ioe)
                {
                    _logger.ErrorException(ioe, "Unable to write repository configuration file");
                    result = false;
                }
                catch (UnauthorizedAccessException uae)
                {
                    _logger.ErrorException(uae, "Unable to write repository configuration file");
                    result = false;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Holds one repository directory's location, credentials and UNC flag. It is used to build the
    /// configuration file path and to decide whether a share must be mapped before reading.
    /// </summary>
    internal class RepositoryDirectoryInfo : ICloneable
    {
        public RepositoryDirectoryInfo(Guid repositoryId)
        {
            RepositoryId = repositoryId;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Hide exceptions while detecting UNC path")]
        public RepositoryDirectoryInfo(RepositoryDirectory repositoryDirectory)
        {
            IsNetworkPath = false;
            Path = repositoryDirectory.Path;
            try
            {
                // A relative or malformed path makes the Uri constructor throw, and the empty
                // catch leaves IsNetworkPath false. For example "\\server\share\repo" is UNC,
                // while "C:\data" is not.
                var uri = new Uri(Path);
                IsNetworkPath |= uri.IsUnc;
            }
            catch (Exception)
            {
            }
            NetworkUserName = repositoryDirectory.NetworkUserName;
            NetworkPassword = repositoryDirectory.NetworkPassword;
            RepositoryId = repositoryDirectory.RepositoryGuid;
        }

        public Guid RepositoryId { get; set; }
        public string Path { get; set; }
        public bool IsNetworkPath { get; set; }
        public string NetworkUserName { get; set; }
        public string NetworkPassword { get; set; }

        /// <summary>
        /// Produces a copy with all five properties set; the string values are shared, not
        /// duplicated.
        /// </summary>
        public object Clone()
        {
            return new RepositoryDirectoryInfo(RepositoryId)
            {
                RepositoryId = RepositoryId,
                Path = Path,
                IsNetworkPath = IsNetworkPath,
                NetworkUserName = NetworkUserName,
                NetworkPassword = NetworkPassword
            };
        }
    }
}
