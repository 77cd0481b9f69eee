/*
 * Keeps staging-area file versions under a root directory, with one subdirectory per agent id.
 * Each subdirectory holds a custom metadata collection that lists the index file id, volume id and
 * epoch number of every staged version. Creating a version first makes an index file, then records
 * its entry, then asks the file to build the version. Committing drops older entries for the same
 * volume and epoch and deletes their index files and raw data. Clear and ClearAgent empty the
 * metadata and then delete the index files. In every path the metadata is rewritten before any
 * index file is deleted, and one lock serializes all metadata read-modify-write cycles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Localization.Base.Contracts;
using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
	public class StagingAreaStorage : IStagingAreaStorage
	{
		/// <summary>
		/// This is the key under which each agent directory stores its metadata collection.
		/// </summary>
		private const string StagingAreaFileMetadata = "StagingAreaFileMetadata";
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private readonly IDvmRepositoryInternal _repository;
		private readonly IDirectory _rootDirectory;
		/// <summary>
		/// C# locks are reentrant, so a method can call another locking method while holding this
		/// lock without deadlocking, as AddNewStagingAreaMetadataEntry does with
		/// DeleteStagingAreaMetadataEntry.
		/// </summary>
		private readonly object _directoryStructureLock = new object();


		public StagingAreaStorage(IDirectory rootDirectory, IDvmRepositoryInternal repository)
		{
			_rootDirectory = rootDirectory;
			_repository = repository;
		}

		#region IStagingAreaStorage

		public IFileVersionBuilderBase CreateBaseFileVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo, IFile file, FileVersionParameters fileVersionParameters)
		{
			_logger.Debug("Creating base file version in staging area agent id '{0}' volume id '{1}'", stagingAreaFileVersionInfo.AgentId, stagingAreaFileVersionInfo.VolumeId);
			// A base version is created with parent number 0.
			return CreateFileVersionInternal(stagingAreaFileVersionInfo, file, fileVersionParameters, 0L);
		}

		public IFileVersionBuilderBase CreateIncrementalVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo, IFile file, FileVersionParameters fileVersionParameters)
		{
			_logger.Debug("Creating incremental file version in staging area agent id '{0}' volume id '{1}'", stagingAreaFileVersionInfo.AgentId, stagingAreaFileVersionInfo.VolumeId);

			// An incremental version passes ulong.MaxValue as its parent number, both into the
			// index file specification and into CreateVersionInStagingArea.
			return CreateFileVersionInternal(stagingAreaFileVersionInfo, file, fileVersionParameters, ulong.MaxValue);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want to rethrow an exception here")]
		public void CommitFileVersion(StagingAreaFileVersionInfo stagingAreaFileVersionInfo)
		{
			lock (_directoryStructureLock)
			{
				_logger.Debug("Committing file version with volume id '{0}' epoch number '{1}'", stagingAreaFileVersionInfo.VolumeId, stagingAreaFileVersionInfo.EpochNumber);

				// The agent directory is matched by its exact name string. SingleOrDefault throws
				// if two subdirectories share that name.
				var agentDirectory = _rootDirectory.Subdirectories.SingleOrDefault(x => x.Name == stagingAreaFileVersionInfo.AgentId);
				if (agentDirectory == null)
				{
					throw new InvalidOperationException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CouldNotFindDirectoryForAgentId, stagingAreaFileVersionInfo.AgentId));
				}

				var existingMetadataCollection = agentDirectory.ReadCustomMetadata<StagingAreaFileMetadataCollection>(StagingAreaFileMetadata);

				var indexFileId = stagingAreaFileVersionInfo.IndexFileId;

				// Find previous versions from staging area for same id/epoch
				var previousStagingAreaFiles = existingMetadataCollection
					// But do not try to remove newly created version here
					.Where(x => x.IndexFileId != stagingAreaFileVersionInfo.IndexFileId &&
						x.VolumeId == stagingAreaFileVersionInfo.VolumeId &&
						x.EpochNumber == stagingAreaFileVersionInfo.EpochNumber)
					.ToList();

				_logger.Debug("Found '{0}' previous index files for volume id '{1}' epoch number '{2}'. Deleting them", previousStagingAreaFiles.Count(),
					stagingAreaFileVersionInfo.VolumeId, stagingAreaFileVersionInfo.EpochNumber);

				foreach (var stagingAreaFileMetadata in previousStagingAreaFiles)
				{
					existingMetadataCollection.Remove(stagingAreaFileMetadata);
				}

				// The entry for the committed index file is also taken out of the collection,
				// though its index file is kept. In the example above, only {8, V, 4} remains
				// listed.
				var previousVersion = existingMetadataCollection.SingleOrDefault(x => x.IndexFileId == indexFileId);
				if (previousVersion != null)
				{
					existingMetadataCollection.Remove(previousVersion);
				}

				// Save the new metadata
				agentDirectory.WriteCustomMetadata(StagingAreaFileMetadata, existingMetadataCollection);

				// and then try to delete the old ones
				_repository.Volume.Flush();

				// Deletion starts only after the trimmed metadata is written and the volume is
				// flushed. Each failure is logged and skipped, so one bad index file does not stop
				// the others.
				foreach (var stagingAreaFileMetadata in previousStagingAreaFiles)
				{
					try
					{
						DeleteMetadata(stagingAreaFileMetadata, agentDirectory);
					}
					catch (Exception ex)
					{
						_logger.ErrorException(ex, "Error occurred trying to delete index file id '{0}'", stagingAreaFileMetadata.IndexFileId);
					}
				}

				// The deletion queue is committed once, after all deletions have been queued.
				_repository.DeletionQueue.Commit();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want to rethrow an exception here")]
		public void Clear()
		{
			lock (_directoryStructureLock)
			{
				// The agent directories themselves stay in place; each one is only emptied of
				// metadata and index files.
				foreach (var agentDirectory in _rootDirectory.Subdirectories)
				{
					DeleteAgentDirectory(agentDirectory);
				}
			}
		}


		public void ClearAgent(Guid agentId)
		{
			lock (_directoryStructureLock)
			{
				// Every directory name is parsed as a Guid. Guid.Parse throws a FormatException
				// for any name that is not a Guid, whereas the other methods compare names as
				// strings.
				var agentDirectory = _rootDirectory.Subdirectories.SingleOrDefault(dir => Guid.Parse(dir.Name) == agentId);
				if (agentDirectory != null)
				{
					DeleteAgentDirectory(agentDirectory);
				}
			}
		}

		#endregion

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The exception shouldn't be propagated")]
		private void DeleteAgentDirectory(IDirectory agentDirectory)
		{
			var existingMetadataCollection = agentDirectory.ReadCustomMetadata<StagingAreaFileMetadataCollection>(StagingAreaFileMetadata);
			// The entries are copied out first, and the collection is cleared and written back.
			// This way no listed entry ever points to an index file that has already been deleted.
			var metadataArray = existingMetadataCollection.ToArray();
			existingMetadataCollection.Clear();

			_logger.Debug("Cleaning directory metadata. Directory: {0}", agentDirectory.Path);
			agentDirectory.WriteCustomMetadata(StagingAreaFileMetadata, existingMetadataCollection);

			foreach (var metadata in metadataArray)
			{
				try
				{
					DeleteMetadata(metadata, agentDirectory);
				}
				catch (Exception ex)
				{
					_logger.ErrorException(ex, "Error occurred trying to delete index file id '{0}'", metadata.IndexFileId);
				}
			}

			_repository.DeletionQueue.Commit();
		}

		private void DeleteMetadata(StagingAreaFileMetadata metadata, IDirectory agentDirectory)
		{
			_logger.Debug("Deleting staging area file metadata with epoch number '{0}' from directory '{1}'", metadata.EpochNumber, agentDirectory.Path);

			// Raw data blocks are deleted along with the index file. The directory argument is
			// only used for logging.
			_repository.FileVersionIndexManager.DeleteIndexFile(metadata.IndexFileId, deleteRawDataBlocks : true);
		}

		/// <summary>
		/// The default of true is not used here, because both callers pass false to keep the data
		/// records.
		/// </summary>
		private void DeleteIndexFile(ulong fileId, bool deleteDataRecordsAlso = true)
		{
			_logger.Debug("Deleting index file id '{0}'", fileId);

			_repository.FileVersionIndexManager.DeleteIndexFile(fileId, deleteDataRecordsAlso);
		}

		private IDirectory EnsureDirectoryStructureCreated(string agentId)
		{
			lock (_directoryStructureLock)
			{
				var agentDirectory = _rootDirectory.Subdirectories.SingleOrDefault(x => x.Name == agentId);
				if (agentDirectory == null)
				{
					_logger.Debug("Staging area does not have a directory for agent id '{0}'. Creating new directory", agentId);
					// A new agent directory is given an empty metadata collection at once, so
					// later ReadCustomMetadata calls always find one.
					agentDirectory = _rootDirectory.CreateDirectory(agentId);

					var newMetadataCollection = new StagingAreaFileMetadataCollection();

					agentDirectory.WriteCustomMetadata(StagingAreaFileMetadata, newMetadataCollection);
				}

				return agentDirectory;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Suppress throwing anything when recovering after previous error")]
		private IFileVersionBuilderBase CreateFileVersionInternal(StagingAreaFileVersionInfo stagingAreaFileVersionInfo, IFile file, FileVersionParameters fileVersionParameters, ulong parentVersionNumber, uint creationAttempt = 1)
		{
			var agentDirectory = EnsureDirectoryStructureCreated(stagingAreaFileVersionInfo.AgentId);

			// If CreateIndexFile throws, this stays 0 and the cleanup below runs with id 0.
			ulong indexFileId = 0;

			var versionSpec = new FileVersionSpecification
			{
				VersionSize = fileVersionParameters.VersionSize,
				TotalCapacity = fileVersionParameters.TotalCapacity,
				ParentNumber = parentVersionNumber
			};

			try
			{
				indexFileId = _repository.FileVersionIndexManager.CreateIndexFile(versionSpec);

				_logger.Debug("Created new index file in staging area file id '{0}'", indexFileId);

				var fileInternal = (IFileInternal)file;

				// If the new id is already listed, that entry and its index file are removed and
				// creation is retried once with attempt 2. A second collision throws.
				if (!AddNewStagingAreaMetadataEntry(agentDirectory, indexFileId, stagingAreaFileVersionInfo))
				{
					if (creationAttempt > 1)
					{
						_logger.Error("Failed to create file version from {0} attempt.", creationAttempt);
						throw new InvalidOperationException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.FailedToCreateFileVersion, stagingAreaFileVersionInfo.AgentId));
					}

					_logger.Debug("Recreating file version");
					// The retry creates a fresh index file. If the retry throws, its own catch
					// cleans up its id first, and then this call's catch cleans up the id it
					// created.
					return CreateFileVersionInternal(stagingAreaFileVersionInfo, file, fileVersionParameters, parentVersionNumber, ++creationAttempt);
				}

				// The id is written into the caller's info object so that a later
				// CommitFileVersion can recognise this version.
				stagingAreaFileVersionInfo.IndexFileId = indexFileId;

				return fileInternal.CreateVersionInStagingArea(fileVersionParameters, parentVersionNumber, stagingAreaFileVersionInfo);
			}
			catch (Exception)
			{
				// Any failure removes the metadata entry and the index file but not its data
				// records. Cleanup errors are only logged at debug level, and the original
				// exception is rethrown.
				try
				{
					DeleteStagingAreaMetadataEntry(agentDirectory, indexFileId);
					DeleteIndexFile(indexFileId, deleteDataRecordsAlso : false);
				}
				catch (Exception ex)
				{
					_logger.DebugException(ex, "Failed to cleanup index file after failed creation.");
				}

				throw;
			}
		}

		private bool AddNewStagingAreaMetadataEntry(IDirectory directory, ulong indexFileId, StagingAreaFileVersionInfo stagingAreaFileVersionInfo)
		{
			lock (_directoryStructureLock)
			{
				var existingMetadataCollection = directory.ReadCustomMetadata<StagingAreaFileMetadataCollection>(StagingAreaFileMetadata);

				var newEntry = new StagingAreaFileMetadata
				{
					IndexFileId = indexFileId,
					VolumeId = stagingAreaFileVersionInfo.VolumeId,
					EpochNumber = stagingAreaFileVersionInfo.EpochNumber,
				};

				// The whole check-and-add runs under the lock, so two creators cannot both add the
				// same id.
				if (existingMetadataCollection.Any(x => x.IndexFileId == newEntry.IndexFileId))
				{
					// That should never happen
					_logger.Debug("The staging area already has entry with id = '{0}', removing it.", newEntry.IndexFileId);

					DeleteStagingAreaMetadataEntry(directory, indexFileId);
					DeleteIndexFile(indexFileId, deleteDataRecordsAlso: false);
					return false;
				}

				existingMetadataCollection.Add(newEntry);

				directory.WriteCustomMetadata(StagingAreaFileMetadata, existingMetadataCollection);
			}

			return true;
		}

		private void DeleteStagingAreaMetadataEntry(IDirectory directory, ulong indexFileId)
		{
			lock (_directoryStructureLock)
			{
				var existingMetadataCollection = directory.ReadCustomMetadata<StagingAreaFileMetadataCollection>(StagingAreaFileMetadata);

				// If no entry has this id, nothing is written back.
				var metadataEntry = existingMetadataCollection.SingleOrDefault(x => x.IndexFileId == indexFileId);
				if (metadataEntry != null)
				{
					existingMetadataCollection.Remove(metadataEntry);

					directory.WriteCustomMetadata(StagingAreaFileMetadata, existingMetadataCollection);
				}
			}
		}
	}
}
