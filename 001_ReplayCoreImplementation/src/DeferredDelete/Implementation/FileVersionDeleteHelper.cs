/*
 * Handles the metadata side of deleting file versions in one repository: first marking a version
 * uncommitted and flushing it, later detaching it from its owning file. Both methods take the same
 * per-instance lock, so on one helper they never run at once. Both accept null input and only log
 * it instead of throwing. The repository is used only in log messages.
 */
namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    using Core.Implementation.DeferredDelete.Contracts;
    using Core.Implementation.Repositories;
    using Core.Implementation.Repositories.FileAbstraction;
    using Core.Implementation.RecoveryPoints;

    using Replay.Logging;

    public sealed class FileVersionDeleteHelper : IFileVersionDeleteHelper
    {
        private readonly IDvmRepositoryInternal _repository;
        /// <summary>
        /// Shared by both public methods. Each factory Create call makes a new helper, so helpers
        /// created separately do not share this lock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public FileVersionDeleteHelper(IDvmRepositoryInternal repository)
        {
            _repository = repository;
        }

        public void MarkFileVersionUncommitted(IFileVersionInternal version)
        {
            lock (_lock)
            {
                if (version != null)
                {
                    // The version is marked before Flush so that the uncommitted state is what
                    // gets written out.
                    version.MarkUncommitted();
                    version.Flush();

                    _logger.Trace("The file version number '{0}' has been marked for deletion. Repository '{1}' - '{2}'.", version.Number, _repository.Name, _repository.Id);
                }
                else
                {
                    _logger.Debug("Failed to mark file version deleted. File version is null. Repository '{0}' - '{1}'.", _repository.Name, _repository.Id);
                }
            }
        }

        public void RemoveVersionFromMetadata(IFileVersionInternal version)
        {
            lock (_lock)
            {
                if (version != null)
                {
                    IFileInternal file = version.File;

                    // A version with no owning file cannot be detached; that case is logged as an
                    // error and skipped.
                    if (file != null)
                    {
                        file.Detach(version);

                        _logger.Trace("The file version number '{0}' has been removed from the repository metadata. Repository '{1}' - '{2}'.", version.Number, _repository.Name, _repository.Id);
                    }
                    else
                    {
                        _logger.Error("Failed to remove file version number '{0}' from metadata. Repository '{1}' - '{2}'.", version.Number, _repository.Name, _repository.Id);
                    }
                }
                else
                {
                    _logger.Debug("Failed to remove file version from metadata. Looks like the file version has been removed earlier. Repository '{0}' - '{1}'.", _repository.Name, _repository.Id);
                }
            }
        }
    }
}
