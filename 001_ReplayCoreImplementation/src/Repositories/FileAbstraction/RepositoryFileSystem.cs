/*
 * Opens a repository's file-system tree from the RPFS file id of its root, either inline or on a
 * background task. The factory creates the root directory, which is then loaded with an optional
 * progress callback and validated or repaired. Progress is reported from a counter of loaded file
 * versions that is raised through IncrementAlreadyLoadedFileVersions. After StartOpenFileSystem,
 * callers must call WaitOpenFileSystem before relying on the root directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Localization.Base.Contracts;
using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
	public sealed class RepositoryFileSystem : IRepositoryFileSystem
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly ulong _rootRpfsFileId;
		private readonly IDvmRepositoryInternal _repository;

		private IDirectory _rootDirectory;

		/// <summary>
		/// This is a long so that Interlocked.Increment can update it atomically from concurrent
		/// loaders.
		/// </summary>
		private long _alreadyLoadedFileVersions;

		public RepositoryFileSystem(IDvmRepositoryInternal repository, ulong rootRpfsFileId)
		{
			_repository = repository;
			_rootRpfsFileId = rootRpfsFileId;
		}

		private Task FileSystemOpenTask { get; set; }

		public static ulong InitializeFileSystem(IDedupeVolume volume)
		{
			var rootFileId = Directory.CreateRootDirectory(volume);

			return rootFileId;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will dispose correctly by smart caching mechanism")]
		public static RepositoryFileSystem OpenFileSystem(IDvmRepositoryInternal repository, ulong rootRpfsFileId, IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory)
		{
			var repositoryFileSystem = new RepositoryFileSystem(repository, rootRpfsFileId);

			try
			{
				// If loading fails, the partly built object is disposed before the exception is
				// rethrown, so no half-loaded directory tree is left open.
				repositoryFileSystem.LoadFileSystemObjects(repositoryFileSystemObjectFactory);

				return repositoryFileSystem;
			}
			catch
			{
				repositoryFileSystem.Dispose();
				throw;
			}
		}

		public static RepositoryFileSystem StartOpenFileSystem(IDvmRepositoryInternal repository, ulong rootRpfsFileId,
															IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory, ProgressCallback progress)
		{
			var repositoryFileSystem = new RepositoryFileSystem(repository, rootRpfsFileId);

			// The object is returned before loading finishes. A load failure disposes it, and the
			// exception only surfaces when WaitOpenFileSystem is called, wrapped in an
			// AggregateException.
			repositoryFileSystem.FileSystemOpenTask = Task.Factory.StartNew(() =>
			{
				try
				{
					repositoryFileSystem.LoadFileSystemObjects(repositoryFileSystemObjectFactory, progress);

					return repositoryFileSystem;
				}
				catch
				{
					repositoryFileSystem.Dispose();
					throw;
				}
			});

			return repositoryFileSystem;
		}

		public void WaitOpenFileSystem()
		{
			// FileSystemOpenTask is set only by StartOpenFileSystem.
			FileSystemOpenTask.Wait();
		}

		public IDirectory GetRootDirectory()
		{
			return _rootDirectory;
		}

		public ulong GetAlreadyLoadedFileVersions()
		{
			return (ulong)_alreadyLoadedFileVersions;
		}
		
		public void IncrementAlreadyLoadedFileVersions()
		{
			Interlocked.Increment(ref _alreadyLoadedFileVersions);
		}

		public void Dispose()
		{
			// Only the root directory is disposed here; the repository belongs to the caller.
			if (_rootDirectory != null)
			{
				_rootDirectory.Dispose();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to here")]
		private void LoadFileSystemObjects(IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory, ProgressCallback progress = null)
		{
			// The root is created with a null parent.
			_rootDirectory = repositoryFileSystemObjectFactory.CreateDirectory(_repository, null, _rootRpfsFileId);

			Action progressCallback = null;
			// The total file-version count is read once, before loading starts. Each callback
			// invocation then reports the current counter against that fixed total.
			if (_rootDirectory.SupportsProgress)
			{
				var fileVersionsCount = _rootDirectory.GetFileVersionsCount();

				progressCallback = () =>
				{
					var alreadyLoadedFileVersions = GetAlreadyLoadedFileVersions();
					if (progress != null)
					{
						progress.Invoke(alreadyLoadedFileVersions, fileVersionsCount);
					}
				};
			}

			try
			{
				_rootDirectory.Load(progressCallback);

				_rootDirectory.ValidateAndRepair();

				// A directory that cannot report progress gets one final (1, 1) report, and only
				// after loading and validation have both succeeded.
				if (!_rootDirectory.SupportsProgress && progress != null)
				{
					progress.Invoke(1, 1);
				}
			}
			catch (InvalidFileCollectionException e)
			{
				_logger.ErrorException(e, "There is file duplicates or files with null name in the repository with RPFS file ID {0}", _rootRpfsFileId);
				throw new InvalidFileCollectionException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepositoryContainsFileDuplicates));
			}
			catch (Exception e)
			{
				// Other failures are logged and rethrown unchanged. This clause sits after the
				// more specific one above, so duplicates never reach it.
				_logger.ErrorException(e, "Error loading file system objects from repository with root RPFS file ID {0}", _rootRpfsFileId);
				throw;
			}
		}
	}
}
