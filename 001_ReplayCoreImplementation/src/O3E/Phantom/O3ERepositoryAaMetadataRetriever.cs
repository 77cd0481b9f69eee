/*
 * Reads core metadata, security data and per-agent summaries from a repository's storage devices.
 * ReadCoreInfo parses the core directory name into a repository id and loads the core data
 * contract from the default device. It then replaces any ids in the contract that disagree with
 * the directory name, sets the online flag from marker files, and appends agent entries from the
 * default device and, if one was given, the encrypted device. An agent entry comes either from a
 * stored agent info contract or, when that is absent, from a custom metadata file whose "agent"
 * entry is turned into a record. That record's size and recovery point count come from walking its
 * disk and volume subdirectories. A directory name that does not parse, or a missing file, yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Holds the two devices; the encrypted device may be null, and then agents are gathered from
    /// the default device alone.
    /// </summary>
    internal class O3ERepositoryAaMetadataRetriever : IO3ERepositoryAaMetadataRetriever
    {
        public O3ERepositoryAaMetadataRetriever(IO3EDeviceInternal defaultDevice, IO3EDeviceInternal encryptedDevice)
        {
            _defaultDevice = defaultDevice;
            _encryptedDevice = encryptedDevice;
        }

        /// <summary>
        /// Returns null when the name does not parse or the core info file is missing, and then
        /// neither the online check nor the agent fill runs. Agents from both devices go into the
        /// same result.Agents collection, default device first, with no de-duplication.
        /// </summary>
        public O3ERepositoryCoreInfo ReadCoreInfo(IO3EDirectory coreDirectory)
        {
            var result = GetCoreRelatedData<O3ERepositoryCoreInfo>(_defaultDevice, "O3ERepositoryCoreInfo",
                coreDirectory);
            if (null != result)
            {
                // Runs after GetCoreRelatedData, so it uses the core and repository ids already
                // corrected from the directory name.
                DetermineIfCoreOnline(_defaultDevice, result);
                FillAgentInfoFromDevice(_defaultDevice, result, result.Agents);
                if (null != _encryptedDevice)
                    FillAgentInfoFromDevice(_encryptedDevice, result, result.Agents);
            }

            return result;
        }

        public O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo(IO3EDirectory coreDirectory)
        {
            // Reads only from the default device, and the result gets no online flag or agents.
            var result = GetCoreRelatedData<O3ERepositoryCoreSecurityInfo>(_defaultDevice, "O3ERepositoryCoreSecurityInfo", coreDirectory);
            return result;
        }

        /// <summary>
        /// The directory name must parse as a repository id; an empty repository part is only
        /// logged. The file is looked up at the device root under PhantomCores, then the id's
        /// string form, then fileName, whatever device coreDir itself came from. Only a core info
        /// contract has its ids forced to the parsed ones; any other type is returned exactly as
        /// read.
        /// </summary>
        private static TDataContractType GetCoreRelatedData<TDataContractType>(IO3EDeviceInternal device,
            string fileName,
            IO3EDirectory coreDir) where TDataContractType : class, new()
        {
            O3ERepositoryId repositoryId;
            if (O3ERepositoryId.TryParse(coreDir.Name, out repositoryId))
            {
                // An empty repository guid means the name carries only a core id; it is still used
                // as is when building the path below.
                if (repositoryId.RepositoryId == Guid.Empty)
                {
                    _logger.Debug("Repository for Core '{0}' was created by old build of AA", repositoryId.CoreId);
                }
            }
            else
            {
                _logger.Warn("'{0}' is not a core ID", coreDir.Name);
                return null;
            }

            var path = O3EPath.Combine(device.RootDirectory.FullPath, "PhantomCores", repositoryId.ToString(), fileName);
            if (device.FileExists(path))
            {
                var dataFile = OpenDataFile(device, path);
                var serializer = new O3EDataContractSerializer<TDataContractType>(dataFile);
                var result = serializer.ReadDataContract();
                // The `as` cast gives null for any other contract type, such as the security info,
                // so the id correction below applies only to core info.
                var coreInfo = result as O3ERepositoryCoreInfo;
                if (null != coreInfo)
                {
                    if (coreInfo.CoreId != repositoryId.CoreId)
                    {
                        _logger.Warn(
                            "Core id stored in data contract is '{0}' however actual core id is '{1}'. Will set it forcibly",
                            coreInfo.CoreId, repositoryId.CoreId);
                        coreInfo.CoreId = repositoryId.CoreId;
                    }

                    // An empty repository id parsed from the name cannot contradict the stored
                    // one, so the stored value is kept in that case.
                    if (repositoryId.RepositoryId != Guid.Empty && coreInfo.RepositoryId != repositoryId.RepositoryId)
                    {
                        _logger.Warn(
                            "Repository id stored in data contract is '{0}' however actual repository id is '{1}'. Will set it forcibly",
                            coreInfo.RepositoryId, repositoryId.RepositoryId);
                        coreInfo.RepositoryId = repositoryId.RepositoryId;
                    }
                }

                return result;
            }

            _logger.Warn("Core info file does not exist for core '{0}'", repositoryId.CoreId);
            return null;
        }

        /// <summary>
        /// Opens the parent directory of fullPath, finds the file by its last name segment, and
        /// wraps it in a data file with a new low-level configuration for each call.
        /// </summary>
        private static IO3EDataFile OpenDataFile(IO3EDeviceInternal device, string fullPath)
        {
            var parentDirectoryFullPath = O3EPath.GetParent(fullPath);
            var parentDirectory = device.OpenDirectory(parentDirectoryFullPath, true, true);
            var fileDescription = parentDirectory.FindFile(O3EPath.GetNameFromFullPath(fullPath), false, true);
            var dataFile = new O3EDataFile(fileDescription, new O3ELowLevelConfiguration());
            return dataFile;
        }

        /// <summary>
        /// Walks every repository directory under the device's cores root. A directory matches when
        /// its core id equals coreInfo.CoreId and its repository id is empty or equals
        /// coreInfo.RepositoryId. For core C with repository R, ids (C, R) and (C, empty) match,
        /// while (C, R2) and any id with another core are skipped.
        /// </summary>
        private static void FillAgentInfoFromDevice(IO3EDeviceInternal device, O3ERepositoryCoreInfo coreInfo, ICollection<O3ERepositoryStoredAgentInfo> result)
        {
            var coresDirectoryFullPath = O3EPath.BuildCoresRootDirectoryPath(device);
            var coresDirectory = device.OpenDirectory(coresDirectoryFullPath, false, true);
            foreach (var repoDir in coresDirectory.Subdirectories)
            {
                O3ERepositoryId repositoryId;
                if (O3ERepositoryId.TryParse(repoDir.Name, out repositoryId))
                {
                    if (repositoryId.CoreId != coreInfo.CoreId)
                        continue;
                    if ((repositoryId.RepositoryId != Guid.Empty) && (repositoryId.RepositoryId != coreInfo.RepositoryId))
                        continue;
                    // Each agent subdirectory name must be a GUID. Guid.Parse throws otherwise,
                    // and nothing here catches it, so one bad name ends the whole walk.
                    foreach (var agentDir in repoDir.Subdirectories)
                    {
                        var pathToFileWithAgentInformation = O3EPath.BuildAgentInfoFilePath(device, repositoryId,
                            Guid.Parse(agentDir.Name));
                        var pathToFileWithAgentAssociation = O3EPath.BuildAgentMetadataFilePath(device, repositoryId,
                            Guid.Parse(agentDir.Name));
                        // The agent info file wins; the metadata file is read only when it is
                        // absent, and a directory with neither is logged and skipped.
                        if (device.FileExists(pathToFileWithAgentInformation))
                        {
                            var dataFile = OpenDataFile(device, pathToFileWithAgentInformation);
                            var serializer = new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(dataFile);
                            var agentInfo = serializer.ReadDataContract();
                            result.Add(agentInfo);
                        }
                        else if (device.FileExists(pathToFileWithAgentAssociation))
                        {
                            var dataFile = OpenDataFile(device, pathToFileWithAgentAssociation);
                            var serializer = new O3EDataContractSerializer<CustomMetadataSpecification>(dataFile);
                            var custom = serializer.ReadDataContract();
                            // Only an AgentAssociation under the "agent" key qualifies; any other
                            // value there becomes null through `as` and falls to the warning
                            // branch.
                            var agentAssociation = custom.CustomMetadata.ContainsKey("agent") ? custom.CustomMetadata["agent"] as AgentAssociation : null;
                            if (null != agentAssociation)
                            {
                                // The record starts with only id, display name and the redefined
                                // agent type; ProtectedData and RecoveryPoints are filled by
                                // UpdateAgentInfo.
                                var agentInfo = new O3ERepositoryStoredAgentInfo
                                {
                                    Id = agentAssociation.AgentId,
                                    DisplayName = agentAssociation.AgentDisplayName,
                                    AgentType = O3ERepositoryStoredAgentInfo.RedefinedAgentType
                                };
                                UpdateAgentInfo(agentDir, agentInfo, device);
                                result.Add(agentInfo);
                            }
                            else
                            {
                                _logger.Warn("Agent Association info file format is unknown at path '{0}'", pathToFileWithAgentAssociation);
                            }
                        }
                        else
                        {
                            _logger.Warn("Agent info file does not exist at path '{0}'", pathToFileWithAgentInformation);
                        }
                    }
                }
                else
                {
                    _logger.Warn("String '{0}' cannot be parsed as valid repository ID", repoDir.Name);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Hush")]
        private static void UpdateAgentInfo(IO3EDirectory agentDirectory, O3ERepositoryStoredAgentInfo info, IO3EDeviceInternal device)
        {
            // Holds distinct volume numbers, so the same number under two disks counts once: disk
            // A with volumes 1 and 2 and disk B with volume 1 give RecoveryPoints = 2.
            var volumeSnapshots = new HashSet<uint>();
            var diskDirectories = agentDirectory.Subdirectories.ToList();
            foreach (var diskDirectory in diskDirectories)
            {
                var volumeDirectories = diskDirectory.Subdirectories.ToList();
                foreach (var volumeDirectory in volumeDirectories)
                {
                    var volumeId = uint.Parse(volumeDirectory.Name, CultureInfo.InvariantCulture);
                    volumeSnapshots.Add(volumeId);
                    var snapshotId = new SnapshotIdentifier(Guid.Parse(agentDirectory.Name), Guid.Parse(diskDirectory.Name), volumeId);
                    try
                    {
                        // The metadata file name is the snapshot identifier's string form followed
                        // by "-metadata".
                        var metadataFileDescription = volumeDirectory.FindFile(String.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotId, "metadata"), true, true);
                        var metadataFile = OpenDataFile(device, metadataFileDescription.FullPath);
                        var serializer = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(metadataFile);
                        var metadataContainer = serializer.ReadDataContract();
                        info.ProtectedData += metadataContainer.Specification.Size;
                    }
                    catch (Exception e)
                    {
                        _logger.WarnException(e, "Snapshot does not exist or corrupted.");
                    }
                }
            }
            // Counts volumes whose metadata failed to read as well, since each id is added before
            // the try.
            info.RecoveryPoints = (ulong)volumeSnapshots.Count;
        }

        /// <summary>
        /// Looks for the online marker of the exact core and repository pair first, then for the
        /// marker built with an empty repository id, so repositories named by core id alone are
        /// also found.
        /// </summary>
        private static void DetermineIfCoreOnline(IO3EDeviceInternal device, O3ERepositoryCoreInfo coreInfo)
        {
            var onlineFileName = O3EPath.BuildRepositoryOnlineMarkerPath(device,
                O3ERepositoryId.Build(coreInfo.CoreId, coreInfo.RepositoryId));
            coreInfo.Online = device.FileExists(onlineFileName);
            if (!coreInfo.Online)
            {
                onlineFileName = O3EPath.BuildRepositoryOnlineMarkerPath(device,
                    O3ERepositoryId.Build(coreInfo.CoreId, Guid.Empty));
                coreInfo.Online = device.FileExists(onlineFileName);
            }
        }

        private readonly IO3EDeviceInternal _defaultDevice;
        /// <summary>
        /// May be null; ReadCoreInfo checks it before use.
        /// </summary>
        private readonly IO3EDeviceInternal _encryptedDevice;

        /// <summary>
        /// One static logger is shared by all instances and the static helpers.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
