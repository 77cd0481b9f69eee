/*
 * Reads core metadata straight from a repository device, without a full repository object. It
 * locates files under the device's Cores folder, in a subfolder named by a parsed repository id,
 * and deserializes them as data contracts. ReadCoreInfo then adds to the core info an online flag
 * and a list of agents. The agents are scanned first from the default device and then from the
 * encrypted device when one is set. An agent is read from its info file or, failing that, is built
 * from an agent association in its metadata file, with sizes and recovery point counts summed from
 * its snapshot folders.
 */
using Replay.Logging;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Common.O3E.Implementation.Internal;

namespace Replay.Core.Implementation.O3E
{
	/// <summary>
	/// Helper class which should help to read some metadata
	/// stored on repository without actual need to use
	/// aws repository object
	/// </summary>
	internal class O3ERepositoryAaMetadataRetriever : IO3ERepositoryAaMetadataRetriever
	{
		public O3ERepositoryAaMetadataRetriever(IO3EDeviceInternal defaultDevice, IO3EDeviceInternal encryptedDevice)
		{
			_defaultDevice = defaultDevice;
			// May be null; ReadCoreInfo scans this device for agents only when it is set.
			_encryptedDevice = encryptedDevice; // might be null
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		////////////////////////////////////////////////////////////////////////////////////////////////////

		private readonly IO3EDeviceInternal _defaultDevice;
		private readonly IO3EDeviceInternal _encryptedDevice;

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public O3ERepositoryCoreInfo ReadCoreInfo(IO3EDirectory coreDirectory)
		{
			// Null comes back when the folder name is not a repository id or the info file is
			// missing; in that case no online check or agent scan runs.
			var result = GetCoreRelatedData<O3ERepositoryCoreInfo>(_defaultDevice, "O3ERepositoryCoreInfo", coreDirectory);

			if (result != null)
			{
				DetermineIfCoreOnline(_defaultDevice, result);

				FillAgentInfoFromDevice(_defaultDevice, result, result.Agents);

				if (_encryptedDevice != null)
				{
					// Agents from the encrypted device are appended to the same collection, after
					// those from the default device.
					FillAgentInfoFromDevice(_encryptedDevice, result, result.Agents);
				}
			}

			return result;
		}

		public O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo(IO3EDirectory coreDirectory)
		{
			return GetCoreRelatedData<O3ERepositoryCoreSecurityInfo>(_defaultDevice, "O3ERepositoryCoreSecurityInfo", coreDirectory);
		}

		/// <summary>
		/// The directory name is the source of truth for ids. A name with an empty repository GUID
		/// is an old-style id carrying only a core id, and it is still used to build the path.
		/// </summary>
		private static TDataContractType GetCoreRelatedData<TDataContractType>(IO3EDeviceInternal device, string fileName, IO3EDirectory coreDir) where TDataContractType : class, new()
		{
			if (O3ERepositoryId.TryParse(coreDir.Name, out var repositoryId))
			{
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

			// The resulting path is root/Cores/<repositoryId>/<fileName>, built from the parsed
			// id's string form rather than the raw folder name.
			var infoFilePath = O3EPath.Combine(device.RootDirectory.FullPath, "Cores", repositoryId.ToString(), fileName);

			if (device.FileExists(infoFilePath))
			{
				var file = OpenDataFile(device, infoFilePath);

				var serializer = new O3EDataContractSerializer<TDataContractType>(file);

				var result = serializer.ReadDataContract();

				// Only core info gets its ids corrected. The stored repository id is overwritten
				// only when the folder name carries a non-empty one.
				if (result is O3ERepositoryCoreInfo coreInfo)
				{
					if (coreInfo.CoreId != repositoryId.CoreId)
					{
						_logger.Warn("Core id stored in data contract is '{0}' however actual core id is '{1}'. Will set it forcibly", coreInfo.CoreId, repositoryId.CoreId);
						coreInfo.CoreId = repositoryId.CoreId;
					}

					if (repositoryId.RepositoryId != Guid.Empty)
					{
						if (coreInfo.RepositoryId != repositoryId.RepositoryId)
						{
							_logger.Warn("Repository id stored in data contract is '{0}' however actual repository id is '{1}'. Will set it forcibly", coreInfo.RepositoryId, repositoryId.RepositoryId);
							coreInfo.RepositoryId = repositoryId.RepositoryId;
						}
					}
				}

				return result;
			}

			_logger.Warn("Core info file does not exist for core '{0}'", repositoryId.CoreId);
			return null;
		}

		/// <summary>
		/// The parent folder is opened with makeIfNotExist set, so callers check FileExists before
		/// calling this.
		/// </summary>
		private static IO3EDataFile OpenDataFile(IO3EDeviceInternal device, string fullPath)
		{
			var folderPath = O3EPath.GetParent(fullPath);

			var directory = device.OpenDirectory(folderPath, makeIfNotExist: true, visibleSubdirectoriesOnly: true);

			var fileDescription = directory.FindFile(O3EPath.GetNameFromFullPath(fullPath), false, true);

			return new O3EDataFile(fileDescription, O3EContentType.DataContract, new O3ELowLevelConfiguration());
		}

		/// <summary>
		/// Every folder under the cores root is matched by core id. A matching folder is used when
		/// its repository id is empty (old layout) or equal to the core's. Each subfolder of a
		/// match must be named by a GUID, or Guid.Parse throws.
		/// </summary>
		private static void FillAgentInfoFromDevice(IO3EDeviceInternal device, O3ERepositoryCoreInfo coreInfo, ICollection<O3ERepositoryStoredAgentInfo> result)
		{
			var rootCoresDirPath = O3EPath.BuildCoresRootDirectoryPath(device);
			var rootCoresDir = device.OpenDirectory(rootCoresDirPath, false, true);

			foreach (var repositoryFolder in rootCoresDir.Subdirectories)
			{
				if (O3ERepositoryId.TryParse(repositoryFolder.Name, out var repositoryId))
				{
					if (repositoryId.CoreId == coreInfo.CoreId && (repositoryId.RepositoryId == Guid.Empty || repositoryId.RepositoryId == coreInfo.RepositoryId))
					{
						foreach (var agentFolder in repositoryFolder.Subdirectories)
						{
							var infoFilePath = O3EPath.BuildAgentInfoFilePath(device, repositoryId, Guid.Parse(agentFolder.Name));
							var metadataFilePath = O3EPath.BuildAgentMetadataFilePath(device, repositoryId, Guid.Parse(agentFolder.Name));

							// The agent info file wins. Otherwise the metadata file's "agent"
							// entry is used, and such agents are always recorded as Web type.
							if (device.FileExists(infoFilePath))
							{
								var file = OpenDataFile(device, infoFilePath);

								var serializer = new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(file);

								var agentInfo = serializer.ReadDataContract();

								result.Add(agentInfo);
							}
							else if (device.FileExists(metadataFilePath))
							{
								// parse Agent association file
								var file = OpenDataFile(device, metadataFilePath);

								var serializer = new O3EDataContractSerializer<CustomMetadataSpecification>(file);

								var specification = serializer.ReadDataContract();

								// A missing key or a value of another type gives null, which only
								// logs a warning.
								var agentAssociation = specification.CustomMetadata.ContainsKey("agent") ? specification.CustomMetadata["agent"] as Replay.Core.Contracts.RecoveryPoints.AgentAssociation : null;

								if (agentAssociation != null)
								{
									var agentInfo = new O3ERepositoryStoredAgentInfo()
									{
										Id = agentAssociation.AgentId,
										DisplayName = agentAssociation.AgentDisplayName,
										AgentType = Replay.Core.Contracts.Agents.AgentType.Web
									};

									UpdateAgentInfo(agentFolder, agentInfo, device);

									result.Add(agentInfo);
								}
								else
								{
									_logger.Warn("Agent Association info file format is unknown at path '{0}'", metadataFilePath);
								}
							}
							else
							{
								_logger.Warn("Agent info file does not exist at path '{0}'", infoFilePath);
							}
						}
					}
				}
				else
				{
					_logger.Warn("String '{0}' cannot be parsed as valid repository ID", repositoryFolder.Name);
				}
			}
		}

		/// <summary>
		/// The layout expected is agent/volume/snapshot, where each snapshot folder is named by a
		/// numeric asset id; uint.Parse throws outside the try block on any other name.
		/// ProtectedData adds each found snapshot's size. RecoveryPoints counts distinct asset ids
		/// across volumes: volumes with ids {1,2} and {2,3} give 3.
		/// </summary>
		private static void UpdateAgentInfo(IO3EDirectory agentDirectory, O3ERepositoryStoredAgentInfo info, IO3EDeviceInternal device)
		{
			var assetsList = new HashSet<uint>();

			var volumes = agentDirectory.Subdirectories.ToList();
			foreach (var volumeDir in volumes)
			{
				var snapshotDirectories = volumeDir.Subdirectories.ToList();
				foreach (var snapshotDirectory in snapshotDirectories)
				{
					var assetId = uint.Parse(snapshotDirectory.Name, CultureInfo.InvariantCulture);
					assetsList.Add(assetId);

					var snapshotIdentifier = new Common.O3E.Contracts.SnapshotIdentifier(
						Guid.Parse(agentDirectory.Name),
						Guid.Parse(volumeDir.Name),
						assetId);

					// A missing metadata file surfaces as InvalidOperationException. It is logged,
					// and the asset id still counts as a recovery point.
					try
					{
						var file = snapshotDirectory.FindFile(string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotIdentifier, "metadata"), isSpecialFile: true, failIfNotFound: true);
						var dataFile = OpenDataFile(device, file.FullPath);
						var serializer = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(dataFile);
						var snapshotMetadata = serializer.ReadDataContract();

						info.ProtectedData += snapshotMetadata.Specification.Size;
					}
					catch (InvalidOperationException ex)
					{
						_logger.WarnException(ex, "Snapshot does not exist.");
					}
				}
			}

			info.RecoveryPoints = (ulong)assetsList.Count;
		}

		/// <summary>
		/// The marker for this exact repository is checked first, then the marker built with an
		/// empty repository id.
		/// </summary>
		private static void DetermineIfCoreOnline(IO3EDeviceInternal device, O3ERepositoryCoreInfo coreInfo)
		{
			var markerPath = O3EPath.BuildRepositoryOnlineMarkerPath(device, O3ERepositoryId.Build(coreInfo.CoreId, coreInfo.RepositoryId));

			coreInfo.Online = device.FileExists(markerPath);

			if (!coreInfo.Online)
			{
				// fallback to check if core online with old general marker
				markerPath = O3EPath.BuildRepositoryOnlineMarkerPath(device, O3ERepositoryId.Build(coreInfo.CoreId, Guid.Empty));

				coreInfo.Online = device.FileExists(markerPath);
			}
		}
	}
}
