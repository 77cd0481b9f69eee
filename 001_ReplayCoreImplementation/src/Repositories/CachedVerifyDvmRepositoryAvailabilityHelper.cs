/*
 * Checks that a repository's storage can be reached, and caches each result so repeated calls stay
 * cheap. VerifyAvailability is the entry point: it needs a Normal status, then, once per
 * configured interval unless forced, runs VerifyLocation and a small test read of the root
 * directory, marking the repository NotAvailable on any failure. VerifyLocation can also be called
 * alone; for a network repository it checks every configured metadata and data path and remembers
 * a failure. Each of the two checks has its own lock, timestamp and cached outcome.
 */
using System;
using System.Globalization;
using System.Linq;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories
{
    public class CachedVerifyDvmRepositoryAvailabilityHelper
    {
        /// <summary>
        /// Caps the test read in TryReadRepository, so a larger root file is read only up to this
        /// many bytes.
        /// </summary>
        private const ulong MaximumReadSize = 8192;

        private readonly IDvmRepositoryInternal _repository;
        private readonly IRepositoryServiceValidationHelper _repositoryServiceValidationHelper;
        private readonly IDirectoryWrapper _directoryWrapper;
        /// <summary>
        /// One second. Within this window after an availability check ends, VerifyAvailability
        /// skips a new check even when forced, so threads queued on the lock do not repeat it.
        /// </summary>
        private readonly TimeSpan _validValueLifeTime = new TimeSpan(TimeSpan.TicksPerSecond);

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _availabilityCheckLock = new object();
        private readonly object _locationCheckUpdateLock = new object();

        /// <summary>
        /// Both timestamps start at MinValue so the first call runs a check; they hold UTC and are
        /// set whenever a check ends, pass or fail.
        /// </summary>
        private DateTime _lastAvailabilityCheckTime = DateTime.MinValue;
        private DateTime _lastLocationCheckTime = DateTime.MinValue;

        /// <summary>
        /// Starts true so no cached failure is reported before any location check has run.
        /// </summary>
        private bool _wasLocationCheckSuccessful = true;

        public CachedVerifyDvmRepositoryAvailabilityHelper(IDvmRepositoryInternal repository,
                                                        IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
                                                        IDirectoryWrapper directoryWrapper)
        {
            _repositoryServiceValidationHelper = repositoryServiceValidationHelper;
            _directoryWrapper = directoryWrapper;
            _repository = repository;
        }

        public void VerifyLocation(bool force = false)
        {
            // Local repositories have no network location, so this returns without touching the
            // cache.
            if (!_repository.IsNetworkRepository)
            {
                return;
            }

            lock (_locationCheckUpdateLock)
            {
                var checkInterval = _repository.Configuration.VerifyRepositoryLocationsInterval;
                // A fresh check runs once the interval has passed or when forced; the finally
                // block stamps the time even on failure, so a failing location is not retried
                // until the next interval.
                if (_lastLocationCheckTime + checkInterval <= DateTime.UtcNow || force)
                {
                    try
                    {
                        VerifyNetworkLocation();
                        _wasLocationCheckSuccessful = true;
                    }
                    catch
                    {
                        _wasLocationCheckSuccessful = false;
                        throw;
                    }
                    finally
                    {
                        _lastLocationCheckTime = DateTime.UtcNow;
                    }
                }
                else
                {
                    // Inside the interval the cached outcome decides: a failed last check yields a
                    // new NetworkRepositoryUnreachableException, and a passed one returns
                    // silently.
                    if (!_wasLocationCheckSuccessful)
                    {
                        throw new NetworkRepositoryUnreachableException();
                    }
                }
            }
        }

        public void VerifyAvailability(bool force)
        {
            // A repository already marked NotAvailable, for example by a failed check below, is
            // rejected here rather than checked again.
            if (_repository.Status != RepositoryStatus.Normal)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(RepositoriesLocalization.Culture,
                        RepositoriesLocalization.CannotVerifyAvailabilityOfRepositoryBecauseItHasIncorrectStatus,
                        _repository.Name, _repository.Status));
            }

            var checkInterval = _repository.Configuration.VerifyRepositoryLocationsInterval;
            // This unlocked test is a cheap filter and reuses the location interval. Example: with
            // a 5-minute interval and a check at 10:00:00, an unforced call at 10:02 returns at
            // once.
            if (_lastAvailabilityCheckTime + checkInterval <= DateTime.UtcNow || force)
            {
                lock (_availabilityCheckLock)
                {
                    // The test under the lock only asks whether a check finished within the last
                    // second, which lets forced calls through but stops waiting threads from
                    // repeating a check that just ran.
                    if (_lastAvailabilityCheckTime + _validValueLifeTime <= DateTime.UtcNow)
                    {
                        try
                        {
                            // Location is checked before the read, so an unreachable share fails
                            // with a network error; VerifyLocation's lock is taken while this one
                            // is held.
                            VerifyLocation(force);
                            TryReadRepository();
                        }
                        catch (Exception ex)
                        {
                            _logger.WarnException(ex, SafeFormatter.Format(CultureInfo.CurrentCulture, "Repository '{0}' is not available", _repository.Name));
                            // A failure from either step marks the repository NotAvailable before
                            // the exception reaches the caller.
                            _repository.Status = RepositoryStatus.NotAvailable;
                            throw;
                        }
                        finally
                        {
                            _lastAvailabilityCheckTime = DateTime.UtcNow;
                        }
                    }
                }
            }
        }

        private void VerifyNetworkLocation()
        {
            using (NDC.Push(_repository.Name))
            {
                // Each file configuration adds its metadata path and, if different, its data path,
                // checked with that configuration's credentials; the first failing path ends the
                // loop by throwing.
                foreach (var repositoryFileSpecification in _repository.Configuration.FileConfigurations.Select(x => x.Specification))
                {
                    _logger.Trace("Verifying remote repository metadata location '{0}'", repositoryFileSpecification.MetadataPath);
                    VerifyNetworkPath(repositoryFileSpecification.NetworkUserName, repositoryFileSpecification.NetworkPassword, repositoryFileSpecification.MetadataPath);

                    if (repositoryFileSpecification.MetadataPath != repositoryFileSpecification.DataPath)
                    {
                        _logger.Trace("Verifying remote repository data location '{0}'", repositoryFileSpecification.DataPath);
                        VerifyNetworkPath(repositoryFileSpecification.NetworkUserName, repositoryFileSpecification.NetworkPassword, repositoryFileSpecification.DataPath);
                    }
                }
            }
        }

        private void TryReadRepository()
        {
            try
            {
                var rootDirectoryId = _repository.FileSystem.GetRootDirectory().Id;
                using(var repositoryFile = _repository.Volume.RecoveryPointFileSystem.Open(rootDirectoryId))
                {
                    var fileSize = repositoryFile.GetSize();
                    // Reads min(size, 8192) bytes: a 3000-byte root gives a 3000-byte buffer, a 1
                    // MB root an 8192-byte one, an empty root a zero-length read.
                    var bufferSize = fileSize < MaximumReadSize
                                        ? fileSize
                                        : MaximumReadSize;

                    var buffer = new byte[bufferSize];
                    repositoryFile.Read(buffer, 0, (uint)buffer.Length);
                }
            }
            catch (Exception ex)
            {
                // Any error while resolving, opening or reading is wrapped with the repository
                // name and status, keeping the cause as the inner exception.
                throw new RepositoryUnavailableException(_repository.Name, _repository.Status, ex);
            }
        }

        private void VerifyNetworkPath(string username, string password, string path)
        {
            // Credential failures raised here pass through unwrapped; only the directory step
            // below is wrapped.
            _repositoryServiceValidationHelper.VerifyNetworkCredentials(path, username, password);

            try
            {
                _directoryWrapper.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                var message = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepositoryNetworkPathCheckFailed, _repository, path);
                var exToThrow = new NetworkRepositoryUnreachableException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.ErrorConnectingToNetworkLocation, message));

                // The underlying error text is kept under the TargetError data key, apart from the
                // user-facing message.
                exToThrow.Data["TargetError"] = SafeFormatter.Format(RepositoriesLocalization.Culture,
                                                                        RepositoriesLocalization.CouldNotAuthenticateToNetworkLocation,
                                                                        ex.Message);
                throw exToThrow;
            }
        }
    }
}
