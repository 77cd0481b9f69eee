/*
 * Builds a staging-area storage rooted at the "StagingArea" subdirectory of a repository file
 * system's root, creating that directory when it is missing.
 */
using System.Linq;
using Replay.Core.Contracts.Repositories;
using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
	public class StagingAreaStorageFactory : IStagingAreaStorageFactory
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		public const string StagingAreaDirectoryName = "StagingArea";

		public IStagingAreaStorage Create(IDvmRepositoryInternal repository, IRepositoryFileSystem repositoryFileSystem)
		{
			var rootDirectory = repositoryFileSystem.GetRootDirectory();

			// This lookup only decides whether to log. SingleOrDefault throws if more than one
			// subdirectory has this name.
			if (rootDirectory.Subdirectories.SingleOrDefault(x => x.Name == StagingAreaDirectoryName) == null)
			{
				_logger.Debug("This repository does not contain staging area. Creating new");
			}

			// The directory is opened if it exists and created otherwise, so calling this
			// repeatedly reuses the same directory.
			var stagingAreaStorageDirectory = rootDirectory.CreateOrOpenDirectory(StagingAreaDirectoryName);

			return new StagingAreaStorage(stagingAreaStorageDirectory, repository);
		}
	}
}
